/*
 * Builds the notification shown when a technology is gained. The item's name becomes the title and
 * its description the message, with a percentage for its first recognised capability put into {0}.
 * The item's picture is loaded from the moddable path if possible and drawn into the descriptor's
 * PictureArea.
 */
using System;
using Cydato;
using System.Windows.Forms;
using Armada2526.CoreTypes;
using System.Drawing;
using Armada2526.CoreGame;
using Armada2526.SharedUI;

namespace Armada2526.CampaignUI
{
    class NewTechDialog : NotificationDialogBase
    {
        TechnologyItem item;
        Bitmap bm; // picture of the item to show

        public NewTechDialog(TechnologyItem ti): base("NewTechNotification")
        {
            item = ti;
            Title = item.Name;
            string dataString = GetDataString(item);
            // Description is used as a format string, so any {0} receives the percentage, or an
            // empty string when no capability matched.
            Message = String.Format(item.Description, dataString);
            try
            {
                // assume this always works
                string path = Armada.GetLastModablePath(ti.PictureName);
                // If loading throws, the exception is swallowed and bm stays null, so OnPaint
                // draws no picture.
                bm = new Bitmap(path);
            }
            catch
            {
                // but may not for graceful degredation
            }
        }
        private string GetDataString(TechnologyItem item)
        {
            string ret = "";
            // Only the first matching capability in this order is reported, even if the item has
            // several.
            if (item.Capabilities.HasCapability(CapabilityType.AntimatterWarheads))
            {
                int l = item.Capabilities.CapabilityLevel(CapabilityType.AntimatterWarheads);
                // Turns a multiplier into a percentage gain: a modifier of 1.25 gives 0.25,
                // printed as "25%"; F0 rounds to a whole percent.
                float val = Rules.WarheadUpgradeModifier(l)-1f;
                ret = String.Format("{0:F0}%", val*100.0f);
            }
            else if (item.Capabilities.HasCapability(CapabilityType.PowerBeams))
            {
                int l = item.Capabilities.CapabilityLevel(CapabilityType.PowerBeams);
                float val = Rules.BeamUpgradeModifier(l)-1f;
                ret = String.Format("{0:F0}%", val * 100.0f);
            }
            else if (item.Capabilities.HasCapability(CapabilityType.BrightBeams))
            {
                int l = item.Capabilities.CapabilityLevel(CapabilityType.BrightBeams);
                float val = Rules.BeamUpgradeModifier(l) - 1f;
                ret = String.Format("{0:F0}%", val * 100.0f);
            }
            else if (item.Capabilities.HasCapability(CapabilityType.ExtraBeamRange))
            {
                int l = item.Capabilities.CapabilityLevel(CapabilityType.ExtraBeamRange);
                float val = Rules.BeamRangeModidier(l) - 1f;
                ret = String.Format("{0:F0}%", val * 100.0f);
            }
            else if (item.Capabilities.HasCapability(CapabilityType.ImprovedShields))
            {
                int l = item.Capabilities.CapabilityLevel(CapabilityType.ImprovedShields);
                float val = Rules.GetShieldModifier(l)-1f;
                ret = String.Format("{0:F0}%", val * 100.0f);
            }
            else if (item.Capabilities.HasCapability(CapabilityType.NanoIntelligence))
            {
                int l = item.Capabilities.CapabilityLevel(CapabilityType.NanoIntelligence);
                // The -1 second argument is passed as is, and the result is treated as a
                // multiplier like the others.
                float val = Rules.GetNanoIntelligenceAdjustment(l, -1) - 1f;
                ret = String.Format("{0:F0}%", val * 100.0f);
            }
            else if (item.Capabilities.HasCapability(CapabilityType.PsiPower))
            {
                int l = item.Capabilities.CapabilityLevel(CapabilityType.PsiPower);
                float val = Rules.GetPsiPowerAdjustment(l, -1) - 1f;
                ret = String.Format("{0:F0}%", val * 100.0f);
            }
            else if (item.Capabilities.HasCapability(CapabilityType.SuperDiamond))
            {
                int l = item.Capabilities.CapabilityLevel(CapabilityType.PsiPower);
                // A fixed 0.75, printed as "75%".
                float val = 0.75f;
                ret = String.Format("{0:F0}%", val * 100.0f);
            }
            return ret;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (bm != null)
            {
                // The bitmap is stretched to fit this rectangle.
                Rectangle r = Descriptor.GetArea("PictureArea");
                e.Graphics.DrawImage(bm, r);
            }
        }
    }
}
