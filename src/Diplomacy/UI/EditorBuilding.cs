using System;
using System.Collections.Generic;

namespace Armada2526.Diplomacy.UI
{
    using System.Windows.Forms;
    using Cydato;
    using Armada2526.CoreGame;
    using Armada2526.CoreTypes;

    /// <summary>
    /// Dialog for 'giving' a building, which a player typically will cause to be constructed.
    /// One location is always specified, as the place to construct the building.
    /// </summary>
    class EditorBuilding : ItemEditorDlgBase
    {
        /// <summary>
        /// The objects would be colonies at which one could build the associated thing
        /// </summary>
        private List<Colony> locationList;

        /// <summary>
        /// The type of building to be constructed
        /// </summary>
        private FacilityType buildingType;

        private ComboBox locBox = new ComboBox();

        public EditorBuilding(Negotiation neg, bool asDemand, FacilityType ft, List<Colony> locations)
            : base(neg, asDemand, "EditorBuilding", "")
        {
            buildingType = ft;
            locationList = locations;
            panelTitle = string.Format(StringDB.LOC[1525], ft.Name);
            SuspendLayout();
            // Item 0 is a "choose a location" placeholder, so combo index k corresponds to
            // locationList[k - 1].
            locBox.Items.Add(StringDB.LOC[1526]);
            int n;
            for (n = 0; n < locations.Count; ++n)
                locBox.Items.Add(locations[n].Name);
            // With exactly one possible colony it is preselected; otherwise the user must choose.
            if (locationList.Count == 1)
                locBox.SelectedIndex = 1;
            else
                locBox.SelectedIndex = 0;
            System.Drawing.Rectangle r = Descriptor.GetArea("LocationArea");
            locBox.Location = r.Location;
            locBox.Size = r.Size;
            this.Controls.Add(locBox);
            ResumeLayout();
        }

        public override OfferItemInstance GetItemInstance()
        {
            // Subtracts one to skip the placeholder; the placeholder or no selection gives -1 and
            // yields no offer.
            int n = locBox.SelectedIndex - 1;
            if (n < 0 || n >= locationList.Count)
                return null;
            return new InstanceBuildBuilding(buildingType, locationList[n], Giver, Receiver);
        }
    }
}
