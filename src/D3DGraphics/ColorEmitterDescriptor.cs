/*
 * Adds start and end color ranges to the particle emitter description, defaulting to faint
 * red-to-yellow start colors and white end colors. ReadElement handles the StartColor and EndColor
 * elements. It passes any other name on to the base, which throws.
 */
namespace Armada2526.D3DGraphics
{
    using System.Drawing;
    using System.Xml;

    internal class ColorEmitterDescriptor : EmitterDescriptor
    {
        public ColorEmitterDescriptor()
        {
            // Color.FromArgb(alpha, baseColor) keeps the base color's RGB and replaces only its
            // alpha, so these start colors are mostly transparent (alpha 30 and 40 out of 255).
            this.StartColorMin = Color.FromArgb(30, Color.Red);
            this.StartColorMax = Color.FromArgb(40, Color.Yellow);
            this.EndColorMax = Color.White;
            this.EndColorMin = Color.White;
        }

        public Color StartColorMin { get; protected set; }
        public Color StartColorMax { get; protected set; }
        public Color EndColorMin { get; protected set; }
        public Color EndColorMax { get; protected set; }

        protected override void ReadElement(XmlReader xr)
        {
            if (xr.Name == "StartColor")
            {
                int a, r, g, b;

                // Each color element must carry all eight attributes. A missing one makes
                // GetAttribute return null and int.Parse throw, and Color.FromArgb throws for any
                // component outside 0 to 255.
                a = int.Parse(xr.GetAttribute("AlphaMin"));
                r = int.Parse(xr.GetAttribute("RMin"));
                g = int.Parse(xr.GetAttribute("GMin"));
                b = int.Parse(xr.GetAttribute("BMin"));
                this.StartColorMin = Color.FromArgb(a, r, g, b);

                a = int.Parse(xr.GetAttribute("AlphaMax"));
                r = int.Parse(xr.GetAttribute("RMax"));
                g = int.Parse(xr.GetAttribute("GMax"));
                b = int.Parse(xr.GetAttribute("BMax"));
                this.StartColorMax = Color.FromArgb(a, r, g, b);

                return;
            }

            if (xr.Name == "EndColor")
            {
                int a, r, g, b;

                a = int.Parse(xr.GetAttribute("AlphaMin"));
                r = int.Parse(xr.GetAttribute("RMin"));
                g = int.Parse(xr.GetAttribute("GMin"));
                b = int.Parse(xr.GetAttribute("BMin"));
                this.EndColorMin = Color.FromArgb(a, r, g, b);

                a = int.Parse(xr.GetAttribute("AlphaMax"));
                r = int.Parse(xr.GetAttribute("RMax"));
                g = int.Parse(xr.GetAttribute("GMax"));
                b = int.Parse(xr.GetAttribute("BMax"));
                this.EndColorMax = Color.FromArgb(a, r, g, b);

                return;
            }

            base.ReadElement(xr);
        }
    }
}
