/*
 * Panel that shows one military production item's 3D model in a child viewer. The viewer fills the
 * layout's "Viewer" area on a black background. Setting Item changes the model and resets the
 * view.
 */
using System.Drawing;
using System.Windows.Forms;
using Cydato;

using Armada2526.CoreGame;
using Armada2526.CoreTypes;
using Armada2526.SharedUI;
using static Armada2526.SharedUI.CommonUI;

namespace Armada2526.CampaignUI
{
    class MilitaryItemZoonViewer : DescriptorPanel
    {
        bool disposed;
        MilitaryModelViewer viewer;

        public MilitaryItemZoonViewer()
            : base("MilitaryItemZoomViewer")
        {
            viewer = new MilitaryModelViewer();
            viewer.Location = Descriptor.GetArea("Viewer").Location;
            viewer.Size = Descriptor.GetArea("Viewer").Size;
            Controls.Add(viewer);

            BackColor = Color.Black;
        }

        public MilitaryProductionItem Item
        {
            get { return viewer.ModelType; }
            // The view is reset every time a model is assigned, so no camera state carries over to
            // the new item.
            set { viewer.ModelType = value; viewer.ResetView(); }
        }

        protected override void Dispose(bool disposing)
        {
            // Guards against a second Dispose call disposing the viewer twice.
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                viewer.Dispose();
            }

            disposed = true;
            base.Dispose(disposing);
        }
    }

}
