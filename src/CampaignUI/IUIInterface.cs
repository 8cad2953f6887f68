/*
 * Declares campaign UI operations other code can call: showing a position, production item type or
 * the current view in the zoom viewer, tracking the selected square, and toggling or showing the
 * minimap, grid, move limits, scanned region and panels.
 */
using Armada2526.CoreTypes;

namespace Armada2526.CampaignUI
{
    interface IUIInterface
    {
        void ShowInZoomViewer();
        void ShowInZoomViewer(SPos pos);
        void ShowInZoomViewer(MilitaryProductionItem itemType);
        SPos SelectedSquare { get; set; }
        bool SquareIsSelected { get; }
        void UnselectSquare();
        void ToggleSelected();
        void ToggleMinimap();
        void ShowMoveLimits(bool p);
        void ShowScannedRegion(bool p);
        void ToggleZoomView();
        void ShowGrid(bool p);
        void ToggleMoneyPanel();
        void ToggleListViewer();
        void StopScrolling();
    }
}
