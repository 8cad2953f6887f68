/*
 * Loads tips of the day from a base XML file, plus any mod add files, into static battle and
 * campaign lists. Tips are handed out in turn, with the next index kept in application settings.
 * Each tip is parsed from one XML element. Its title and text are replaced by localized strings
 * keyed by its ID when those strings exist.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Cydato;
using Armada2526.Diplomacy.UI;
namespace Armada2526.HelpAndAdvice
{
    class TipOfTheDay
    {
        public TipOfTheDay(XmlReader xr)
        {
            Title = xr.GetAttribute("Title");
            Category = xr.GetAttribute("Category");
            // The Area attribute is lowercased, so "B" and "b" both count as battle. Any other
            // value asserts and leaves Area at its default.
            string area = xr.GetAttribute("Area").ToLower();
            if (area == "b")
                Area = AdviceArea.Battle;
            else if (area == "c")
                Area = AdviceArea.Campaign;
            else
                System.Diagnostics.Trace.Assert(false, StringDB.LOC[227] + Title);
            ID = xr.GetAttribute("ID");
            Text = xr.ReadElementString().Trim();
            // Lookups use the keys ID + "_Title" and ID + "_Item". When a string is missing, the
            // XML value is kept, and an assert fires only when DebugLocalization is on.
            string localTitle = StringDB.GetGlobal(ID + "_Title");
            if (localTitle != null)
                Title = localTitle;
            else if (Properties.Settings.Default.DebugLocalization)
                System.Diagnostics.Trace.Assert(false, "Tip Title Missing " + ID);
            string localText = StringDB.GetGlobal(ID + "_Item");
            if (localText != null)
                Text = localText;
            else if (Properties.Settings.Default.DebugLocalization)
                System.Diagnostics.Trace.Assert(false, "Tip Text Missing " + ID);
            xr.Read();
        }
        public string Title { get; private set; }
        public string Category { get; private set; }
        public string Text { get; private set; }
        public AdviceArea Area { get; private set; }
        public String ID { get; set; }
        public static List<TipOfTheDay> CampaignTips = new List<TipOfTheDay>();
        public static List<TipOfTheDay> BattleTips = new List<TipOfTheDay>();
        public static void ReadDefinitionData()
        {
            // Both lists are cleared first, so calling this again reloads the tips instead of
            // appending to them.
            BattleTips.Clear();
            CampaignTips.Clear();
            XmlReader xr = DataManager.OpenModableXMLReader(@"XML\TipOfTheDay.xml");
            ReadDefinitionsFromFile(xr, false);
            DataManager.CloseXMLReader(xr);
            // Handle Mod Add files if there are some
            IEnumerable<XmlReader> addXRs = DataManager.GetModAddFiles(@"XML\TipOfTheDay_Add.xml");
            // Add files are read with reload true, so a tip whose title matches one already in the
            // same area replaces it, and the new tip is appended at the end.
            foreach (XmlReader addXR in addXRs)
            {
                ReadDefinitionsFromFile(addXR, true);
                DataManager.CloseXMLReader(addXR);
            }
        }
        static void ReadDefinitionsFromFile(XmlReader xr, bool reload)
        {
            // The file must start with a Tips root element; each child start element after it
            // becomes one tip.
            xr.ReadStartElement("Tips");
            xr.Read();
            while (DataManager.ReadToNextStartElement(xr))
            {
                TipOfTheDay tip = new TipOfTheDay(xr);
                if (tip.Area == AdviceArea.Campaign)
                {
                    if (reload)
                        CampaignTips.RemoveAll(x => x.Title == tip.Title);
                    CampaignTips.Add(tip);
                }
                else
                {
                    if (reload)
                        BattleTips.RemoveAll(x => x.Title == tip.Title);
                    BattleTips.Add(tip);
                }
            }
        }
        public static TipOfTheDay GetNextCampaignTip()
        {
            // The stored value is the index to show next; if it is out of range, it wraps to 0.
            // For example, with 5 tips and a stored 5, tip 0 is shown and 1 is stored. With no
            // tips at all, the list indexer throws.
            uint next = Properties.Settings.Default.NextCampaignTip;
            if (next >= CampaignTips.Count)
                next = 0;
            // Only the in-memory setting is updated here; nothing in this method saves the
            // settings.
            Properties.Settings.Default.NextCampaignTip = next + 1;
            return CampaignTips[(int)next];
        }
        public static TipOfTheDay GetNextBattleTip()
        {
            uint next = Properties.Settings.Default.NextBattleTip;
            if (next >= BattleTips.Count)
                next = 0;
            Properties.Settings.Default.NextBattleTip = next + 1;
            return BattleTips[(int)next];
        }
    }
}
