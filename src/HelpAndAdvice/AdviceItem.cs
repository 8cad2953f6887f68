/*
 * Holds one piece of advice read from XML: its text, trigger, conditions, display limits,
 * presentation and optional action or marked item. The constructor reads one element's attributes
 * and children in a fixed order, then replaces the title and text with localised strings where
 * they exist. TestConditions decides whether the advice applies in a given environment, and
 * GetFormattedText builds the tagged text shown. Serialisation writes only the ID through a
 * database proxy.
 */
using System;
using System.Xml;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.Serialization;
using Cydato;
using Cydato.Forms;

using Armada2526.Battle;
using Armada2526.CoreGame;
using Armada2526.PBEM;

namespace Armada2526.HelpAndAdvice
{
	[Serializable]
	class AdviceItem : ISerializable
	{
		/// <summary>
		/// Expects the reader on the advice element. Children are read in order: optional Text, the
		/// trigger element, condition elements, Category, Usage, then optional Action and Mark. The
		/// Category attributes History, InTutorial and TutorialOnly are required, since bool.Parse
		/// throws on a missing value.
		/// </summary>
		public AdviceItem(XmlReader xr)
		{
			// Defaults used when Usage leaves out these attributes.
			Priority = 1;
			MaxTimesToShow = 1;
			PointsToShow = 1;
			Conditions = new List<Condition>();
			Title = xr.GetAttribute("Title");
			ID = xr.GetAttribute("ID");
			// Area is case-insensitive: "C" or "c" gives Campaign, "B" or "b" Battle; any other
			// value only asserts and leaves Area at its default.
			string s = xr.GetAttribute("Area").ToLower();
			if (s == "c")
				Area = AdviceArea.Campaign;
			else if (s == "b")
				Area = AdviceArea.Battle;
			else
				Trace.Assert(false, StringDB.LOC[203]+ s);//"Unknown Advice Area "

			xr.Read();
			DataManager.ReadToNextStartElement(xr);
			if (xr.Name == "Text")
			{
				Text = xr.ReadElementString().Trim();
				xr.Read();
			}
			Trigger = Advisor.StringToTrigger(xr.GetAttribute("Name"));
			xr.Read();
			// ReadConditions stops on the first start element that is not a condition, so the
			// sibling search below runs only when that element is not Category.
			Conditions = ReadConditions(xr, Trigger);
			if (xr.Name != "Category") xr.ReadToNextSibling("Category");
			Category = xr.GetAttribute("Name");
			ShowInHistory = bool.Parse(xr.GetAttribute("History"));
			InTutorial = bool.Parse(xr.GetAttribute("InTutorial"));
			TutorialOnly = bool.Parse(xr.GetAttribute("TutorialOnly"));
			xr.ReadToNextSibling("Usage");
			string val = xr.GetAttribute("Priority");
			if (!string.IsNullOrEmpty(val))
				Priority = int.Parse(val);
			val = xr.GetAttribute("PointsToShow");
			if (!string.IsNullOrEmpty(val))
				PointsToShow = int.Parse(val);
			val = xr.GetAttribute("MaxShows");
			if (!string.IsNullOrEmpty(val))
				MaxTimesToShow = int.Parse(val);
			val = xr.GetAttribute("PointsToRepeat");
			if (!string.IsNullOrEmpty(val))
				PointsToRepeat = int.Parse(val);
			else
				PointsToRepeat = PointsToShow;
			val = xr.GetAttribute("IsInstanceCount");
			if (!string.IsNullOrEmpty(val))
				IsInstanceCount = bool.Parse(val);
			val = xr.GetAttribute("UserBlockGroup");
			if (!string.IsNullOrEmpty(val))
			{
				// Items naming the same UserBlockGroup share one blocker: the first creates and
				// registers it, and later ones find it by name.
				Blocker = Advisor.UserBlockers.Find(delegate(Advisor.PlayerAdviceBlocker x) { return x.Name == val; });
				if(Blocker== null)
				{
					Blocker = new Advisor.PlayerAdviceBlocker(val);
					Advisor.UserBlockers.Add(Blocker);
				}
			}

			val = xr.GetAttribute("Presentation");
			if (!string.IsNullOrEmpty(val))
			{
				switch(val)
				{
					case "Normal":Style = PresentationStyle.Normal;break;
					case "Instant": Style = PresentationStyle.Instant; break;
					case "Dialog": Style = PresentationStyle.Dialog; break;
					default: Trace.Assert(false, StringDB.LOC[204] + val); Style = PresentationStyle.Normal; break;//"Advisory for unknown presentation style "
				}
			}
			else
				Style = PresentationStyle.Normal;
		
			xr.Read();
			if (xr.IsStartElement("Action"))
			{
				MakeItSo = Advisor.StringToAction(xr.GetAttribute("Name"));
				xr.Read();
			}
			if (xr.IsStartElement("Mark"))
			{
				ItemToMark = xr.GetAttribute("Item");
				MarkedItemType = MarkerArrow.StringToItemType(xr.GetAttribute("Type"));
				MarkedItemAction = MarkerArrow.StringToAction(xr.GetAttribute("Action"));
				xr.Read();
			}

			// A location is shown only for non-battle advice whose trigger has a square: always
			// for instance counts, otherwise only when nothing is marked and the trigger allows a
			// square.
			if (Area != AdviceArea.Battle && Advisor.HasSquare(Trigger))
			{
				if (IsInstanceCount)
					ShowLocation = true;
				else if (ItemToMark == null && Advisor.ShowSquareForTrigger(Trigger))
					ShowLocation = true;
			}
			// The click-to-close footnote is left off when the advice shows a location or carries
			// an action.
			if(ShowLocation || MakeItSo!=null )
				Footnote = null;
			else
				Footnote = StringDB.LOC[205];//"Click the advice panel to close this message.";

			// Localised strings keyed by ID plus a suffix override the XML title and text; missing
			// ones assert only when the localisation debug setting is on.
			string loc = StringDB.GetGlobal(ID + "_Title");
			if (loc != null)
				Title = loc;
			else if (Properties.Settings.Default.DebugLocalization)
				Trace.Assert(false, "Advice Title Missing " + ID);
			loc = StringDB.GetGlobal(ID + "_Item");
			if (loc != null)
				Text = loc;
			else if (Properties.Settings.Default.DebugLocalization)
				Trace.Assert(false, "Advice Text Missing " + ID);
		}
		/// <summary>
		/// Returns an empty list when the first start element is not a condition, and leaves the
		/// reader on that element.
		/// </summary>
		private static List<Condition> ReadConditions(XmlReader xr, Advisor.Triggers trig)
		{
			List<Condition> retval = new List<Condition>();
			while (DataManager.ReadToNextStartElement(xr))
			{
				if (xr.Name == "ConditionF" || xr.Name == "ConditionB" || xr.Name == "ConditionF2"||xr.Name =="ConditionS")
				{
					Condition cit = Condition.Read(xr, trig);
					retval.Add(cit);
					xr.Read();
				}
				else
					break;
			}
			return retval;
		}
		/// <summary>
		/// The wrap width is 50, or 70 for text over 200 characters, and never less than the title
		/// length: 250-character text with an 80-character title wraps at 80.
		/// </summary>
		public string GetFormattedText()
		{
			int wrap = 50;
			if (Text.Length > 200)
				wrap = 70;
			wrap = Math.Max(wrap, Title.Length);
			string s2 = TaggedTextRenderer.WrapString(Text, wrap);
			string s = "<B>" + Title + "</B>\n<HS>" + s2;
			if (Footnote != null)
				s += "\n<HS><HS><I>" + Footnote+"</I>";
			return s;
		}
		public string Title { get; private set; }
		public string ID { get; private set; }
		public AdviceArea Area { get; private set; }
		public string Text { get; private set; }
		public string Footnote { get; private set; }
		public string Category { get; private set; }
		public bool ShowInHistory { get; private set; }
		public bool InTutorial { get; private set; }
		public bool TutorialOnly { get; private set; }

		public int Priority { get; set; }
		public int PointsToShow { get; set; }
		public int PointsToRepeat { get; set; }
		public int MaxTimesToShow { get; set; }
		public bool IsInstanceCount { get; set; }
		internal Advisor.Triggers Trigger { get; private set; }
		internal List<Condition> Conditions { get; private set; }

		internal MakeItSoDelegate MakeItSo { get; private set; }

		internal Advisor.AdviceRecord Record { get; set; }
		internal Advisor.PlayerAdviceBlocker Blocker { get; set; }

		public PresentationStyle Style { get; private set; }
		public AdviceItem Next { get; set; }
		public AdviceItem Previous { get; set; }

		public string ItemToMark { get; private set; }
		public MarkerArrow.ActionType MarkedItemAction { get; private set; }
		public MarkerArrow.ItemType MarkedItemType { get; private set; }

		public enum PresentationStyle
		{
			Normal, Instant, Dialog
		}
		/// <summary>
		/// True only for the Instant style.
		/// </summary>
		public bool Replace { get { return Style == PresentationStyle.Instant; } }
		public bool ShowLocation { get; private set; }

		/// <summary>
		/// Every condition must hold, and an empty list passes; evaluation stops at the first
		/// failure.
		/// </summary>
		public bool TestConditions(AdviceEnvironment env)
		{
			foreach (Condition c in Conditions)
			{
				if (!c.Evaluate(env)) return false;
			}
			return true;
		}
		/// <summary>
		/// Only the ID is written, through DatabaseProxy, not the item's fields.
		/// </summary>
		public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			DatabaseProxy.SerializeProxy(info, this.ID,DatabaseProxy.DBObject.AdviceItem);
		}
	}
}
