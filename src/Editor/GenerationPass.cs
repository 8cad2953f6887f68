/*
 * Loads the editor's generation passes from consecutive GenerationPass elements, replacing any
 * earlier list. It then asserts that each background graphic element names a pass that was loaded.
 */
using System.Collections.Generic;
using Cydato;

namespace Armada2526.Editor
{
    class GenerationPass
    {
        public string Name;
        public float Coverage;
        public int Border;
        public bool AllowOverlaps;

        public static List<GenerationPass> Items;

        public static void ReadDefinitions(System.Xml.XmlReader xr)
        {
            Items = new List<GenerationPass>();
            GenerationPass g;

            // All four attributes are required. Reading stops at the first node that is not a
            // GenerationPass start element.
            while (xr.IsStartElement("GenerationPass"))
            {
                g = new GenerationPass();
                g.Name = xr.GetAttribute("Name");
                g.Coverage = Armada2526.DataManager.ParseFloat(xr.GetAttribute("Coverage"));
                g.Border = int.Parse(xr.GetAttribute("Border"));
                g.AllowOverlaps = bool.Parse(xr.GetAttribute("AllowOverlap"));
                Items.Add(g);
                xr.Read();
            }

            // Requires the image manager's background elements to be loaded already; a pass name
            // with no matching entry fails Trace.Assert.
            foreach (BackgroundGraphicElement e in Armada.imageManager.backgroundElements)
            {
                System.Diagnostics.Trace.Assert(Items.Exists(delegate(GenerationPass it) { return it.Name == e.Pass; }), 
                    StringDB.LOC[189]+ e.Pass+ StringDB.LOC[190]+ e.Name);
            }
        }
    }
}
