/*
 * Keeps the game's per-user options as typed properties over the ApplicationSettingsBase store,
 * all reached through the single shared instance that Default returns. Each property reads and
 * writes the base class indexer under a key equal to its own name, and on read it unboxes the
 * stored object to the declared type. Stored values are loaded when the first setting is read. A
 * setting that has never been saved takes the text of its DefaultSettingValue attribute, converted
 * to the property's type. Writes change only the values held in memory, so callers must invoke
 * Save on the instance to keep them, and Reset on the base class brings back the attribute
 * defaults.
 */
namespace Armada2526.Properties {
    
    
    /// <summary>
    ///   The user's saved choices: window, sound, graphics, map display and the last new-game and
    ///   custom-battle setup. Values persist in user.config when Save() is called.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Built once by the static initializer the first time the class is used. For the cast to
        /// Settings to succeed, the Synchronized call must return this same object, now marked
        /// synchronized. After that, indexer reads and writes are serialized, so every thread can
        /// share the one instance.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        /// <summary>
        /// All callers share this object. A value set through it is seen at once by every later
        /// reader, and a single Save on it writes all changed values together.
        /// </summary>
        public static Settings Default {
            get {
                // Returns the same instance every time and is never null, because the field is
                // assigned before any member of the class can run.
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// UserScopedSetting stores the value per user and lets it be written at run time.
        /// DebuggerNonUserCode makes the debugger step over these accessors. The text "False"
        /// becomes the bool false for a user with no saved value.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Fullscreen {
            get {
                // The key must spell the property name exactly. The base class finds its settings
                // by reflecting over these attributed properties by name, so a mismatched key
                // throws when it is used. The cast is an unbox, and it needs the stored object to
                // be a bool.
                return ((bool)(this["Fullscreen"]));
            }
            set {
                // Writing through the indexer raises SettingChanging, which a handler may cancel,
                // and then PropertyChanged. Nothing reaches disk until Save is called.
                this["Fullscreen"] = value;
            }
        }
        
        /// <summary>
        /// The default is independent of Fullscreen. A first run has Fullscreen false and this
        /// true, and the code here does not link the two.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool FullScreenTopMost {
            get {
                return ((bool)(this["FullScreenTopMost"]));
            }
            set {
                this["FullScreenTopMost"] = value;
            }
        }
        
        /// <summary>
        /// The text "1024, 768" is turned into a Size by its type converter: Width 1024, Height
        /// 768.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1024, 768")]
        public global::System.Drawing.Size ScreenSize {
            get {
                // Size is a struct, so the unbox hands back a copy. A statement such as
                // Default.ScreenSize.Width = 800 does not compile, so callers must build a new
                // Size and assign the whole value.
                return ((global::System.Drawing.Size)(this["ScreenSize"]));
            }
            set {
                // The whole Size is stored. The setter does not clamp it, so a zero or negative
                // size is kept as given.
                this["ScreenSize"] = value;
            }
        }
        
        /// <summary>
        /// The text "0, 0" converts to a Point with X 0 and Y 0.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0, 0")]
        public global::System.Drawing.Point ScreenPos {
            get {
                // As with ScreenSize, the value is a copy, so changing X or Y needs a new Point
                // passed to the setter.
                return ((global::System.Drawing.Point)(this["ScreenPos"]));
            }
            set {
                this["ScreenPos"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string BaseGameLocation {
            // Returns the stored text as it is. No code here checks that it names a path that
            // exists.
            get {
                return ((string)(this["BaseGameLocation"]));
            }
            set {
                this["BaseGameLocation"] = value;
            }
        }
        
        /// <summary>
        /// The text "1" becomes 1.0f.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public float MasterVolume {
            get {
                return ((float)(this["MasterVolume"]));
            }
            set {
                // The setter does not check the range: a negative value, a value above 1 or NaN is
                // stored unchanged, so any limit must be enforced by the caller.
                this["MasterVolume"] = value;
            }
        }
        
        /// <summary>
        /// The text "0.7" becomes 0.7f, so a first run plays this channel below the other volumes,
        /// which default to 1.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0.7")]
        public float MusicVolume {
            get {
                return ((float)(this["MusicVolume"]));
            }
            set {
                this["MusicVolume"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public float SFXVolume {
            get {
                return ((float)(this["SFXVolume"]));
            }
            set {
                this["SFXVolume"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public float UIVolume {
            get {
                return ((float)(this["UIVolume"]));
            }
            set {
                this["UIVolume"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Mute {
            // Kept under its own key, so setting Mute leaves the stored volume values as they are.
            get {
                return ((bool)(this["Mute"]));
            }
            set {
                this["Mute"] = value;
            }
        }
        
        /// <summary>
        /// Declared uint, so the stored object must be a boxed uint. A negative int cannot be
        /// assigned through this property without an explicit cast.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public uint SoundQuality {
            get {
                // The unbox needs an exact uint. A stored boxed int would make this cast throw.
                return ((uint)(this["SoundQuality"]));
            }
            set {
                this["SoundQuality"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseHardware3D {
            get {
                return ((bool)(this["UseHardware3D"]));
            }
            set {
                this["UseHardware3D"] = value;
            }
        }
        
        /// <summary>
        /// Holds free text with the default "DirectSound". The setter accepts any string.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("DirectSound")]
        public string SoundSource {
            get {
                return ((string)(this["SoundSource"]));
            }
            set {
                this["SoundSource"] = value;
            }
        }
        
        /// <summary>
        /// This and the other quality levels below all default to 2 and are plain ints. No code
        /// here keeps them in a range.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int ModelDetail {
            get {
                return ((int)(this["ModelDetail"]));
            }
            set {
                this["ModelDetail"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int ShadowQuality {
            get {
                return ((int)(this["ShadowQuality"]));
            }
            set {
                this["ShadowQuality"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int TextureEffectQuality {
            get {
                return ((int)(this["TextureEffectQuality"]));
            }
            set {
                this["TextureEffectQuality"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int ParticleEffectsQuality {
            get {
                return ((int)(this["ParticleEffectsQuality"]));
            }
            set {
                this["ParticleEffectsQuality"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int EngineQuality {
            get {
                return ((int)(this["EngineQuality"]));
            }
            set {
                this["EngineQuality"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowFrameRate {
            get {
                return ((bool)(this["ShowFrameRate"]));
            }
            set {
                this["ShowFrameRate"] = value;
            }
        }
        
        /// <summary>
        /// The text "3" becomes 3.0f. The setter stores any float, including zero or a negative
        /// one.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public float ScrollSpeedModifier {
            get {
                return ((float)(this["ScrollSpeedModifier"]));
            }
            set {
                this["ScrollSpeedModifier"] = value;
            }
        }
        
        /// <summary>
        /// Same default as ScrollSpeedModifier but a separate key, so the two values can differ.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public float BattleScrollSpeedModifier {
            get {
                return ((float)(this["BattleScrollSpeedModifier"]));
            }
            set {
                this["BattleScrollSpeedModifier"] = value;
            }
        }
        
        /// <summary>
        /// Each of these three flags has its own default: this one False, the next two True.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AutoUnloadGround {
            get {
                return ((bool)(this["AutoUnloadGround"]));
            }
            set {
                this["AutoUnloadGround"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AutoUnloadDefenses {
            get {
                return ((bool)(this["AutoUnloadDefenses"]));
            }
            set {
                this["AutoUnloadDefenses"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AutoUnloadPop {
            get {
                return ((bool)(this["AutoUnloadPop"]));
            }
            set {
                this["AutoUnloadPop"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowNegotiationBalance {
            get {
                return ((bool)(this["ShowNegotiationBalance"]));
            }
            set {
                this["ShowNegotiationBalance"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool FastFleetAnimation {
            get {
                return ((bool)(this["FastFleetAnimation"]));
            }
            set {
                this["FastFleetAnimation"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public float Bureaucracy {
            // Defaults to 1.0f and is not range checked.
            get {
                return ((float)(this["Bureaucracy"]));
            }
            set {
                this["Bureaucracy"] = value;
            }
        }
        
        /// <summary>
        /// This and the display flags after it are independent bools. Only this one defaults to
        /// False.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowGrid {
            get {
                return ((bool)(this["ShowGrid"]));
            }
            set {
                this["ShowGrid"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowMoveRange {
            get {
                return ((bool)(this["ShowMoveRange"]));
            }
            set {
                this["ShowMoveRange"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowScan {
            get {
                return ((bool)(this["ShowScan"]));
            }
            set {
                this["ShowScan"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowDust {
            get {
                return ((bool)(this["ShowDust"]));
            }
            set {
                this["ShowDust"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ShowTradeRoutes {
            get {
                return ((bool)(this["ShowTradeRoutes"]));
            }
            set {
                this["ShowTradeRoutes"] = value;
            }
        }
        
        /// <summary>
        /// The text "6" becomes the int 6. No lower or upper bound is enforced when it is set.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("6")]
        public int CGNumPlayers {
            get {
                return ((int)(this["CGNumPlayers"]));
            }
            set {
                this["CGNumPlayers"] = value;
            }
        }
        
        /// <summary>
        /// The key matches the property name letter for letter, including its spelling. Renaming
        /// one without the other breaks the lookup. A saved value sits under this key too, so
        /// renaming both stops earlier saved values from being read.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("500")]
        public int CGTunrLimit {
            get {
                return ((int)(this["CGTunrLimit"]));
            }
            set {
                this["CGTunrLimit"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int CGDifficulty {
            get {
                return ((int)(this["CGDifficulty"]));
            }
            set {
                this["CGDifficulty"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool CGMultiplayer {
            get {
                return ((bool)(this["CGMultiplayer"]));
            }
            set {
                this["CGMultiplayer"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool CGForceNormalHomeWorlds {
            get {
                return ((bool)(this["CGForceNormalHomeWorlds"]));
            }
            set {
                this["CGForceNormalHomeWorlds"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public float TechCostModifier {
            get {
                return ((float)(this["TechCostModifier"]));
            }
            set {
                this["TechCostModifier"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CGMapName {
            get {
                return ((string)(this["CGMapName"]));
            }
            set {
                this["CGMapName"] = value;
            }
        }
        
        /// <summary>
        /// Width and height default to 120 and 80.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("120")]
        public int CGMapWidth {
            get {
                return ((int)(this["CGMapWidth"]));
            }
            set {
                this["CGMapWidth"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("80")]
        public int CGMapHeight {
            // As an int, any value can be stored, including zero or a negative one.
            get {
                return ((int)(this["CGMapHeight"]));
            }
            set {
                this["CGMapHeight"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int CGDensity {
            get {
                return ((int)(this["CGDensity"]));
            }
            set {
                this["CGDensity"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int CGAlgorithm {
            get {
                return ((int)(this["CGAlgorithm"]));
            }
            set {
                this["CGAlgorithm"] = value;
            }
        }
        
        /// <summary>
        /// Defaults to 250. Both map defaults, 120 and 80, lie below it, but no setter here
        /// compares them with this value.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("250")]
        public int MaxMapDimension {
            // Read on each access like every other setting, so a change made through the setter is
            // seen by the next reader.
            get {
                return ((int)(this["MaxMapDimension"]));
            }
            set {
                this["MaxMapDimension"] = value;
            }
        }
        
        /// <summary>
        /// Defaults to True, like CBDeployment below.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CBControlAttacker {
            get {
                return ((bool)(this["CBControlAttacker"]));
            }
            set {
                this["CBControlAttacker"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CBDeployment {
            get {
                return ((bool)(this["CBDeployment"]));
            }
            set {
                this["CBDeployment"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int CBDifficulty {
            get {
                return ((int)(this["CBDifficulty"]));
            }
            set {
                this["CBDifficulty"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int CBTechLevel {
            get {
                return ((int)(this["CBTechLevel"]));
            }
            set {
                this["CBTechLevel"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool CBTimeLimit {
            get {
                return ((bool)(this["CBTimeLimit"]));
            }
            set {
                this["CBTimeLimit"] = value;
            }
        }
        
        /// <summary>
        /// Both point limits default to 20000 and are ints, so they can hold values up to
        /// 2147483647 or below zero without any check here.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20000")]
        public int CBPointLimitAttacker {
            get {
                return ((int)(this["CBPointLimitAttacker"]));
            }
            set {
                this["CBPointLimitAttacker"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20000")]
        public int CBPointLimitDefender {
            get {
                return ((int)(this["CBPointLimitDefender"]));
            }
            set {
                this["CBPointLimitDefender"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CBStarType {
            // Holds free text. No code here checks the value against any list of types.
            get {
                return ((string)(this["CBStarType"]));
            }
            set {
                this["CBStarType"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CBPlanetType {
            get {
                return ((string)(this["CBPlanetType"]));
            }
            set {
                this["CBPlanetType"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int FileSortType {
            // Defaults to 0. Any int is stored as given.
            get {
                return ((int)(this["FileSortType"]));
            }
            set {
                this["FileSortType"] = value;
            }
        }
        
        /// <summary>
        /// Declared uint with default 0. If a caller counts down from 0 in an unchecked context,
        /// the value wraps to 4294967295. If it counts up past 4294967295, it wraps back to 0.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public uint NextCampaignTip {
            get {
                return ((uint)(this["NextCampaignTip"]));
            }
            set {
                this["NextCampaignTip"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public uint NextBattleTip {
            // Same type and default as NextCampaignTip, but kept under a separate key.
            get {
                return ((uint)(this["NextBattleTip"]));
            }
            set {
                this["NextBattleTip"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool DebugLocalization {
            // Defaults to False and is read on each access, so a change made at run time is seen
            // by the next read.
            get {
                return ((bool)(this["DebugLocalization"]));
            }
            set {
                this["DebugLocalization"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int AIDebugInfoTurnsToSave {
            // Defaults to 0. A negative value is stored unchanged.
            get {
                return ((int)(this["AIDebugInfoTurnsToSave"]));
            }
            set {
                this["AIDebugInfoTurnsToSave"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowMonitor {
            // Defaults to False and is independent of SaveMonitorData below.
            get {
                return ((bool)(this["ShowMonitor"]));
            }
            set {
                this["ShowMonitor"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool SaveMonitorData {
            // Defaults to False. Reading it unboxes a bool like the other flags.
            get {
                return ((bool)(this["SaveMonitorData"]));
            }
            set {
                // The last setting. Like the others, the assignment lives only in memory until
                // Save is called on Default.
                this["SaveMonitorData"] = value;
            }
        }
    }
}
