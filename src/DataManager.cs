/*
 * Static loader for game data and XML parsing helpers. OnLoadGame loads text, texture descriptors,
 * type definitions, validation and graphics in a fixed order; OnLoadCampaign and
 * OnSetupCustomBattle add mode-specific data once each, guarded by flags. Every reader comes from
 * the shared xmlSettings, which validates against a fixed schema set when validatedXML is true,
 * and each open method records currentFile so error reports can name a file. Failures of known
 * exception types become message boxes and make the load methods return false; any other type is
 * asserted and rethrown. The remaining helpers walk XmlReader element sequences and parse numbers
 * with one fixed culture.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Microsoft.Win32;
using SlimDX.Direct3D9;
using SlimDX;
using Cydato;
using System.Diagnostics;
using System.Globalization;

using ShipTypes = Armada2526.CoreTypes.ShipType;
using Races = Armada2526.CoreTypes.Race;
using WeaponTypes = Armada2526.CoreTypes.WeaponType;
using Sounds = Armada2526.Sound.SoundManager;
using Stars = Armada2526.CoreGame.Star;
using FacilityTypes = Armada2526.CoreTypes.FacilityType;
using DefenceTypes = Armada2526.CoreTypes.DefenceType;
using GroundUnitTypes = Armada2526.CoreTypes.GroundUnitType;
using Factions = Armada2526.CoreTypes.Faction;
using CommonUI = Armada2526.SharedUI.CommonUI;
using PanelDescriptor = Armada2526.SharedUI.PanelDescriptor;
using Researches = Armada2526.CoreTypes.ResearchArea;
using TechnologyItems = Armada2526.CoreTypes.TechnologyItem;
using AIStrategies = Armada2526.CampaignAI.AIStrategy;
using Wormholes = Armada2526.Campaign.Wormhole;
using SystemFeatures = Armada2526.CoreGame.SystemFeature;
using PlayerSymbolSets = Armada2526.CoreTypes.PlayerSymbolSet;
using TipOfTheDay = Armada2526.HelpAndAdvice.TipOfTheDay;
using Advisor = Armada2526.HelpAndAdvice.Advisor;
using MultiplayerSettings = Armada2526.PBEM.MultiplayerSettings;
using ParticleSystemManager = Armada2526.D3DGraphics.ParticleSystemManager;

namespace Armada2526
{
    /// <summary>
    /// Holds only static state; the private constructor keeps it from being instantiated.
    /// </summary>
    class DataManager
    {
        /// <summary>
        /// Callback that ReadMultipleElements invokes for each matching element, with the reader on
        /// that element's start tag; it must move the reader past the element.
        /// </summary>
        public delegate void ReadXMLElement(XmlReader xr);

        /// <summary>
        /// Carries a message plus a line and position so ErrorMessageForException can point into
        /// currentFile; the text is kept in its own message property and is not passed to the base
        /// Exception.
        /// </summary>
        public class DataLoadingException : Exception
        {
            private string _message;
            private int _linePos;
            private int _lineNumber;

            public DataLoadingException(string m, int l, int p)
            {
                message = m;
                lineNumber = l;
                linePos = p;
            }

            /// <summary>
            /// Reads the position through IXmlLineInfo, so xr must be a reader that implements that
            /// interface.
            /// </summary>
            public DataLoadingException(string m, XmlReader xr)
            {
                message = m;
                IXmlLineInfo ixml_li = xr as IXmlLineInfo;
                lineNumber = ixml_li.LineNumber;
                linePos = ixml_li.LinePosition;
            }

            public string message
            {
                get { return _message; }
                set { _message = value; }
            }

            public int linePos
            {
                get { return _linePos; }
                set { _linePos = value; }
            }

            public int lineNumber
            {
                get { return _lineNumber; }
                set { _lineNumber = value; }
            }
        }

        /// <summary>
        /// Reports a problem by a location name instead of a line number; ErrorMessageForException
        /// shows ValidationMessage, a new line, "in" and Location.
        /// </summary>
        public class ValidationException : Exception
        {
            private string _validationMessage;
            private string _location;

            public ValidationException(string location, string message)
            {
                this.Location = location;
                this.ValidationMessage = message;
            }

            public string ValidationMessage
            {
                get { return _validationMessage; }
                set { _validationMessage = value; }
            }

            public string Location
            {
                get { return _location; }
                set { _location = value; }
            }
        }

        /// <summary>
        /// When true, readers created afterwards validate against the schemas added in
        /// CreateXMLSettings.
        /// </summary>
        static private bool _validateXML = true;
        public static bool validatedXML
        { 
            get { return _validateXML; }
            set
            {
                // changed holds the old value, so xmlSettings is rebuilt only when the new value
                // differs; readers already created keep the settings object they were given.
                bool changed = _validateXML;
                _validateXML = value;
                if (changed != value)
                    CreateXMLSettings();
            }
        }
        /// <summary>
        /// Shared by every reader this class opens; CreateXMLSettings replaces it with a new object
        /// instead of changing the old one.
        /// </summary>
        static XmlReaderSettings xmlSettings;
        /// <summary>
        /// Set by each open method and read by ErrorMessageForException, so a report names
        /// whichever file was opened most recently.
        /// </summary>
        static string currentFile = null;
        /// <summary>
        /// Set only after OnLoadCampaign succeeds, so a failed attempt is retried on the next call.
        /// </summary>
        static bool campaignDataLoaded = false;
        /// <summary>
        /// Set at the end of OnSetupCustomBattle; if any step throws, it stays false and the next
        /// call starts over.
        /// </summary>
        static bool customBattleDataLoaded = false;
        /// <summary>
        /// A fixed culture's number format, so ParseFloat and ParseDouble read decimal points the
        /// same way under any user locale.
        /// </summary>
        static IFormatProvider decimalFloatFormatter;

        private DataManager()
        {
        }

        /// <summary>
        /// Runs before the first use of the class, so xmlSettings exists before any reader is
        /// opened.
        /// </summary>
        static DataManager()
        {
            CreateXMLSettings();
            decimalFloatFormatter =
                CultureInfo.GetCultureInfo(1033).NumberFormat;
        }

        /// <summary>
        /// Returns true only when every step completes; an exception of a type
        /// ErrorMessageForException knows is shown to the user and yields false, any other is
        /// rethrown to the caller.
        /// </summary>
        public static bool OnLoadGame()
        {
            bool result = false;
            try
            {
                Researches.Init();

                // Load text data
                string path = Armada.GetLastModablePath(MakeLanguagePath("Text\\ProductionItems.txt.bin"));
                // MakeLanguagePath adds the language suffix to each text file name before
                // GetLastModablePath resolves it.
                StringDB.ReadGlobalBinaryFile(path);
                path = Armada.GetLastModablePath(MakeLanguagePath("Text\\Technology.txt.bin"));
                StringDB.ReadGlobalBinaryFile(path);
                path = Armada.GetLastModablePath(MakeLanguagePath("Text\\Factions.txt.bin"));
                StringDB.ReadGlobalBinaryFile(path);
                path = Armada.GetLastModablePath(MakeLanguagePath("Text\\Advice.txt.bin"));
                StringDB.ReadGlobalBinaryFile(path);

                CommonUI.LoadFromXml();

                // Start with necessary texture descriptors
                path = Armada.GetLastModablePath("Art\\TextureDescriptors\\CommonUI.xml");
                Armada.imageManager.LoadTextureDescriptorFile(path);
                path = Armada.GetLastModablePath("Art\\TextureDescriptors\\StarMap.xml");
                Armada.imageManager.LoadTextureDescriptorFile(path);

                path = Armada.GetLastModablePath("Art\\TextureDescriptors\\Effects.xml");
                Armada.imageManager.LoadTextureDescriptorFile(path);

                path = Armada.GetLastModablePath("Art\\TextureDescriptors\\CampaignUI.xml");
                Armada.imageManager.LoadTextureDescriptorFile(path);
                path = Armada.GetLastModablePath("Art\\TextureDescriptors\\BattleUI.xml");
                Armada.imageManager.LoadTextureDescriptorFile(path);
                path = Armada.GetLastModablePath("Art\\TextureDescriptors\\DiplomacyUI.xml");
                Armada.imageManager.LoadTextureDescriptorFile(path);
                path = Armada.GetLastModablePath("Art\\TextureDescriptors\\TextButton_All.xml");
                Armada.imageManager.LoadTextureDescriptorFile(path);

                // Particle Systems
                path = Armada.GetLastModablePath("XML\\ParticleSystems.xml");
                ParticleSystemManager.LoadDescriptorFile(path);

                // Sounds
                Sounds.ReadSoundData(false);

                // Star System Definitions
                Stars.ReadSystemDefinitionData();

                // Races and Empires
                Races.ReadDefinitionData();

                // Ship Types
                WeaponTypes.ReadDefinitionData();
                // These pass false while ReloadChangedFile passes true to the same readers; all
                // definition reads finish before the Validate calls below.
                ShipTypes.ReadDefinitionData(false);
                DefenceTypes.ReadDefinitionData(false);
                FacilityTypes.ReadDefinitionData();
                GroundUnitTypes.ReadDefinitionData(false);

                // Technology Tree
                TechnologyItems.ReadDefinitionData(false);

                // Factions
                Factions.ReadDefinitionData();

                // Tip of the day
                TipOfTheDay.ReadDefinitionData();
                Advisor.ReadDefinitionData(false);

                // Validate
                ShipTypes.Validate();
                DefenceTypes.Validate();
                FacilityTypes.Validate();
                GroundUnitTypes.Validate();
                TechnologyItems.Validate();

                // Leads to lists have to be done after validation
                TechnologyItems.CreateLeadsToLists();

                // Load ship graphics & materials
                ShipTypes.LoadGraphics();
                // Graphics are loaded only after every definition set has been read and validated.
                DefenceTypes.LoadGraphics();
                FacilityTypes.LoadGraphics();
                GroundUnitTypes.LoadGraphics();

                // Create icons
                PlayerSymbolSets.Initialize();

                // Create bitmaps
                Armada.imageManager.CreateBitmapsFromTextureElementSet("SmallIcons");
                Armada.imageManager.CreateBitmapsFromTextureElementSet("VScrollBars");
                Armada.imageManager.CreateBitmapsFromTextureElementSet("CommonControls");
                Armada.imageManager.CreateBitmapsFromTextureElementSet("FrontEndGraphics");
                Armada.imageManager.CreateBitmapsFromTextureElementSet("TextButton_All");

                // Load Ui descriptors
                path = Armada.GetLastModablePath("XML\\UI\\CommonPanelDescriptors.xml");
                PanelDescriptor.LoadDescriptorFile(path);
                path = Armada.GetLastModablePath("XML\\UI\\FrontEndDescriptors.xml");
                PanelDescriptor.LoadDescriptorFile(path);
                path = Armada.GetLastModablePath("XML\\UI\\MPDescriptors.xml");
                PanelDescriptor.LoadDescriptorFile(path);
                path = Armada.GetLastModablePath("XML\\UI\\StarSystemDescriptors.xml");
                PanelDescriptor.LoadDescriptorFile(path);

                Armada.imageManager.CreateBitmapsFromTextureElementSet("FormationButtons");
                Armada.imageManager.CreateBitmapsFromTextureElementSet("ActionButtons");
                Armada.imageManager.CreateBitmapsFromTextureElementSet("TimingPanel");
                path = Armada.GetLastModablePath("XML\\UI\\BattlePanelDescriptors.xml");
                PanelDescriptor.LoadDescriptorFile(path);

                Armada.imageManager.CreateBitmapsFromTextureElementSet("DiplomacyUI");
                Armada.imageManager.CreateBitmapsFromTextureElementSet("Random");

                Advisor.LoadAdviceHistory();

                MultiplayerSettings.ReadFromSettings();

                // Reached only if no step above threw.
                result = true;
            }
            catch (Exception e)
            {
                // For unknown exception types this call rethrows, so the false result is returned
                // only for reported failures.
                ErrorMessageForException(e);
            }
            return result;
        }

        /// <summary>
        /// Inserts "-" and the language before the last extension: with Language "de",
        /// "Text\\ProductionItems.txt.bin" becomes "Text\\ProductionItems.txt-de.bin". An empty or
        /// null language returns p unchanged; p must contain a dot when a language is set, or
        /// Substring gets a length of -1 and throws.
        /// </summary>
        public static string MakeLanguagePath(string p)
        {
            if (string.IsNullOrEmpty(Armada.Language))
                return p;
            int extensionPos = p.LastIndexOf('.');
            string result = p.Substring(0, extensionPos) + "-" + Armada.Language +
                p.Substring(extensionPos);
            return result;
        }

        /// <summary>
        /// Loads campaign-only bitmaps, descriptors, name sets and AI strategies once per run; the
        /// progress ticks sum to 30 (10+3+8+3+3+3).
        /// </summary>
        public static bool OnLoadCampaign()
        {
            if (campaignDataLoaded)
                return true;

            bool result = false;
            try
            {
                Stars.CreateBitmaps();
                SystemFeatures.SetTextureElements();
                Wormholes.CreateBitmaps();
                Armada.Form.TickProgress(10);

                // Common to campaign and battle UI
                string path = Armada.GetLastModablePath("Art\\TextureDescriptors\\TechnologyUI.xml");
                Armada.imageManager.LoadTextureDescriptorFile(path);
                Armada.Form.TickProgress(3);

                Armada.imageManager.CreateBitmapsForLoadSets("Campaign");
                Races.LoadGraphics();
                Armada.Form.TickProgress(8);

                path = Armada.GetLastModablePath("XML\\UI\\TechPanelDescriptors.xml");
                PanelDescriptor.LoadDescriptorFile(path);
                path = Armada.GetLastModablePath("XML\\UI\\CampaignPanelDescriptors.xml");
                PanelDescriptor.LoadDescriptorFile(path);
                path = Armada.GetLastModablePath("XML\\UI\\DiplomacyUI.xml");
                PanelDescriptor.LoadDescriptorFile(path);
                path = Armada.GetLastModablePath("XML\\UI\\ReportPanelDescriptors.xml");
                PanelDescriptor.LoadDescriptorFile(path);
                Armada.Form.TickProgress(3);

                Armada.imageManager.LoadTextureElementSet("PlayerSymbols_12p");
                Armada.imageManager.LoadTextureElementSet("PlayerSymbols_20p");
                Armada.Form.TickProgress(3);

                Armada2526.CoreGame.NameSet.Load();
                AIStrategies.ReadDefinitionData(false);

                Armada.Form.TickProgress(3);

                result = true;
                campaignDataLoaded = true;
            }
            catch (Exception e)
            {
                ErrorMessageForException(e);
            }

            return result;
        }

        /// <summary>
        /// Has no try/catch, so any loading exception reaches the caller and customBattleDataLoaded
        /// stays false; the three progress ticks sum to 90.
        /// </summary>
        public static void OnSetupCustomBattle()
        {
            if (customBattleDataLoaded == true)
                return;
            Stars.CreateBitmaps();
            Wormholes.CreateBitmaps();
            Armada.Form.TickProgress(30);

            string path = Armada.GetLastModablePath("XML\\UI\\TechPanelDescriptors.xml");
            PanelDescriptor.LoadDescriptorFile(path);
            Armada.imageManager.CreateBitmapsFromTextureElementSet("CampaignUI");
            path = Armada.GetLastModablePath("XML\\UI\\CampaignPanelDescriptors.xml");
            Armada.Form.TickProgress(30);

            // Loads the campaign panel path chosen before the progress tick above.
            PanelDescriptor.LoadDescriptorFile(path);
            Armada.Form.TickProgress(30);

            customBattleDataLoaded = true;
        }

        /// <summary>
        /// Opens fileName exactly as given, with no mod lookup; the caller closes it with
        /// CloseXMLReader.
        /// </summary>
        public static XmlReader OpenXMLReader(string fileName)
        {
            currentFile = fileName;
            XmlReader result = XmlReader.Create(fileName, xmlSettings);
            return result;
        }

        public static void CloseXMLReader(XmlReader xr)
        {
            xr.Close();
        }

        /// <summary>
        /// Uses the copy in the folder FindLastModFolderWithFile returns for fileName, and falls
        /// back to GetExpansionOrBasePath when it returns null.
        /// </summary>
        internal static XmlReader OpenModableXMLReader(string fileName)
        {
            string lastModablePath = Armada.FindLastModFolderWithFile(fileName);

            if (lastModablePath != null)
                fileName = Path.Combine(lastModablePath, fileName);
            else
                fileName = Armada.GetExpansionOrBasePath(fileName);

            currentFile = fileName;
            XmlReader result = XmlReader.Create(fileName, xmlSettings);
            return result;
        }

        /// <summary>
        /// An iterator: nothing is opened until the caller enumerates, and each reader is created
        /// and currentFile updated only as that step is reached. One reader is yielded per folder
        /// in modFolders that holds the file, in that order, and the caller must close each one.
        /// </summary>
        internal static IEnumerable<XmlReader> GetModAddFiles(string fileName)
        {
            // Turns the game's backslash paths into the platform separator for Path.Combine and
            // File.Exists; on Windows the name is unchanged.
            fileName = fileName.Replace('\\', Path.DirectorySeparatorChar);
            foreach (string modFolder in Armada.modFolders)
            {
                string filePath = Path.Combine(modFolder, fileName);
                if (File.Exists(filePath))
                {
                    currentFile = filePath;
                    XmlReader xr = XmlReader.Create(filePath, xmlSettings);
                    yield return xr;
                }
            }
        }

        /// <summary>
        /// Rebuilds the shared reader settings from _validateXML, so it must run again whenever
        /// that flag changes.
        /// </summary>
        private static void CreateXMLSettings()
        {
            xmlSettings = new XmlReaderSettings();
            if (_validateXML)
            {
                // No ValidationEventHandler is attached to these settings, so a schema violation
                // throws XmlSchemaValidationException while reading, and ErrorMessageForException
                // reports it with the file, line and position.
                xmlSettings.ValidationType = ValidationType.Schema;
                // All schemas are added under the one target namespace Armada2526.
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\Advice.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\AIStrategy.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\ColonyNames.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\ColorsAndFonts.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\CustomBattle.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\DefenceTypes.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\FacilityTypes.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\Faction.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\GroundUnitTypes.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\PanelDescriptor.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\ParticleSystems.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\ProductionItemBase.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\Races.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\Requirement.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\Scenario.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\ShipTypes.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\Sounds.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\StarSystemDefinition_1.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\Technology.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\TextureDescriptor.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\TipOfTheDay.xsd");
                xmlSettings.Schemas.Add("Armada2526", "XML\\Schemas\\WeaponTypes.xsd");
            }
            else
            {
                // With validation off, the schemas are not loaded and no schema checks or warnings
                // apply.
                xmlSettings.ValidationType = ValidationType.None;
                xmlSettings.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None;
            }
        }

        /// <summary>
        /// Matches each exception by exact type through GetType equality, so a subclass of a listed
        /// type does not match its branch and falls through to the final assert and rethrow.
        /// </summary>
        private static void ErrorMessageForException(Exception e)
        {
            if (e.GetType() == typeof(ArgumentNullException))
            {
                MessageBox.Show("Null argument exception loading data",
                    "Data Error");
            }
            else if (e.GetType() == typeof(System.Security.SecurityException))
            {
                MessageBox.Show(e.Message, "Security Exception");
            }
            else if (e.GetType() == typeof(FileNotFoundException))
            {
                FileNotFoundException fnfe = e as FileNotFoundException;
                // LOC[139] serves as a format string with the missing file's name as its argument.
                MessageBox.Show(
                    string.Format(StringDB.LOC[139],
                    fnfe.FileName),
                    StringDB.LOC[140]);
            }
            else if (e.GetType() == typeof(UriFormatException))
            {
                MessageBox.Show("Url / file name error " + e.Message,
                    "Missing File");
            }
            else if (e.GetType() == typeof(XmlSchemaValidationException))
            {
                XmlSchemaValidationException xsve = e as XmlSchemaValidationException;
                // Location comes from the exception, but the file name is currentFile, the last
                // file opened.
                ReportError(StringDB.LOC[141], currentFile,
                    xsve.LineNumber, xsve.LinePosition, e.Message);
            }
            else if (e.GetType() == typeof(XmlException))
            {
                XmlException xe = e as XmlException;
                ReportError(StringDB.LOC[142], currentFile,
                    xe.LineNumber, xe.LinePosition, e.Message);
            }
            else if (e.GetType() == typeof(DataManager.DataLoadingException))
            {
                DataManager.DataLoadingException die = e as DataManager.DataLoadingException;
                ReportError(StringDB.LOC[143], currentFile,
                    die.lineNumber, die.linePos, die.message);
            }
            else if (e.GetType() == typeof(DataManager.ValidationException))
            {
                DataManager.ValidationException ve = e as DataManager.ValidationException;
                MessageBox.Show(
                    ve.ValidationMessage + "\nin " + ve.Location,
                    StringDB.LOC[144]);
            }
            else
            {
                // Unlisted exception types are asserted and then rethrown, so OnLoadGame and
                // OnLoadCampaign pass them on to their caller instead of returning false.
                System.Diagnostics.Trace.Assert(false, string.Format(StringDB.LOC[145], e));
                throw e;
            }
        }

        private static void ReportError(string caption, string fileName,
            int line, int pos, string message)
        {
            string messageWithLocation = fileName +
                StringDB.LOC[146] + line + StringDB.LOC[147] + pos +
                "\n\n" + message;
            MessageBox.Show(messageWithLocation, caption);
        }

        /// <summary>
        /// Matches the ValidationEventHandler signature and writes the message to the console with
        /// LOC[148] as the format.
        /// </summary>
        private static void ValidationCallBack(object sender, ValidationEventArgs e)
        {
            Console.WriteLine(StringDB.LOC[148], e.Message);
        }

        /// <summary>
        /// Compares fileName with lower-cased full paths, so the caller must pass a lower-cased
        /// full path. Returns true when the name matched a known file, including when its reload
        /// threw, and false when it matched none.
        /// </summary>
        internal static bool ReloadChangedFile(string fileName)
        {
            try
            {
                // Either the shipTypes file or the testshiptypes file triggers the ship type
                // reload.
                if (fileName == Path.GetFullPath("xml\\shipTypes.xml").ToLower() ||
                    fileName == Path.GetFullPath("xml\\testshiptypes.xml").ToLower())
                {
                    // Reload repeats the read, validate and graphics steps of OnLoadGame for this
                    // type, passing true where OnLoadGame passes false.
                    ShipTypes.ReadDefinitionData(true);
                    ShipTypes.Validate();
                    ShipTypes.LoadGraphics();
                    return true;
                }
                if (fileName == Path.GetFullPath("xml\\defencetypes.xml").ToLower())
                {
                    DefenceTypes.ReadDefinitionData(true);
                    DefenceTypes.Validate();
                    DefenceTypes.LoadGraphics();
                    return true;
                }
                if (fileName == Path.GetFullPath("xml\\groundunittypes.xml").ToLower())
                {
                    GroundUnitTypes.ReadDefinitionData(true);
                    GroundUnitTypes.Validate();
                    GroundUnitTypes.LoadGraphics();
                    return true;
                }
                if (fileName == Path.GetFullPath("xml\\aistrategy.xml").ToLower())
                {
                    AIStrategies.ReadDefinitionData(true);
                    return true;
                }
                if (fileName == Path.GetFullPath("sound\\sounds.xml").ToLower())
                {
                    Sounds.ReadSoundData(true);
                    return true;
                }

                if(fileName == Path.GetFullPath("xml\\advice.xml").ToLower())
                {
                    Advisor.ReadDefinitionData(false);
                    return true;
                }
            }
            catch (Exception e)
            {
                Trace.Assert(false,
                    string.Format(StringDB.LOC[149], fileName, e));
                // A failed reload still returns true, because the file was recognised.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves to the first start element; if its name is not elementName it returns false with
        /// the reader left on it. Otherwise it calls func for each consecutive elementName sibling
        /// and stops on the first start tag with another name or on an end tag, returning true. For
        /// &lt;Ship/&gt;&lt;Ship/&gt;&lt;Weapon/&gt; func runs twice and the reader stops on
        /// Weapon.
        /// </summary>
        public static bool ReadMultipleElements(XmlReader xr, string elementName,
            ReadXMLElement func)
        {
            while (!xr.IsStartElement())
                xr.Read();

            if (xr.Name != elementName)
                return false;

            for ( ; ; )
            {
                // func must advance past the element; if it leaves the reader on the same start
                // tag, this test stays true and func is called again on it.
                if (xr.IsStartElement(elementName))
                {
                    func(xr);
                }
                // Skips text, whitespace and other nodes between siblings until a start or end
                // tag.
                while (!(xr.IsStartElement() || (xr.NodeType == XmlNodeType.EndElement)))
                {
                    xr.Read();
                }

                if (!xr.IsStartElement(elementName))
                    break;
            }

            return true;
        }

        /// <summary>
        /// Reads forward until the first end tag named elementName it reaches, then reads once
        /// more, leaving the reader on the node after that end tag.
        /// </summary>
        public static void ReadPastEndElement(XmlReader xr, string elementName)
        {
            while (true)
            {
                if (xr.NodeType == XmlNodeType.EndElement &&
                    xr.Name == elementName)
                {
                    xr.Read();
                    break;
                }
                xr.Read();
            }
        }

        /// <summary>
        /// Does not consume the tag it stops on: true for a start tag, false for an end tag; any
        /// other node is read past.
        /// </summary>
        public static bool ReadToNextStartElement(XmlReader xr)
        {
            while (true)
            {
                if (xr.IsStartElement())
                    return true;
                else if (xr.NodeType == XmlNodeType.EndElement)
                    return false;
                else
                    xr.Read();
            }
        }

        /// <summary>
        /// NumberStyles.Float allows leading and trailing whitespace, a leading sign, a decimal
        /// point and an exponent, but no thousands separators, so "1.5e3" parses and "1,500" throws
        /// FormatException.
        /// </summary>
        public static float ParseFloat(string s)
        {
            return float.Parse(s, NumberStyles.Float, decimalFloatFormatter);
        }

        public static double ParseDouble(string s)
        {
            return double.Parse(s, NumberStyles.Float, decimalFloatFormatter);
        }
    }
}
