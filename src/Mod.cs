using System;
using System.Diagnostics;
using p5r.accessibility.Components;
using p5r.accessibility.Template;
using p5r.accessibility.Configuration;
using p5rpc.lib.interfaces;
using Reloaded.Hooks.ReloadedII.Interfaces;
using Reloaded.Mod.Interfaces;

namespace p5r.accessibility;

/// <summary>
/// Your mod logic goes here.
/// </summary>
public class Mod : ModBase // <= Do not Remove.
{
    /// <summary>
    /// Provides access to the mod loader API.
    /// </summary>
    private readonly IModLoader _modLoader;

    /// <summary>
    /// Provides access to the Reloaded.Hooks API.
    /// </summary>
    /// <remarks>This is null if you remove dependency on Reloaded.SharedLib.Hooks in your mod.</remarks>
    private readonly IReloadedHooks _hooks;

    /// <summary>
    /// Provides access to the Reloaded logger.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// Entry point into the mod, instance that created this class.
    /// </summary>
    private readonly IMod _owner;

    /// <summary>
    /// Provides access to this mod's configuration.
    /// </summary>
    private Config _configuration;

    /// <summary>
    /// The configuration of the currently executing mod.
    /// </summary>
    private readonly IModConfig _modConfig;

    /// <summary>
    /// Every component is kept in a field for the life of the mod. A field is null when its
    /// constructor threw or its precondition was missing, such as the hooks service or p5rpc.lib.
    /// </summary>
    private IP5RLib _p5rLib;
    private SequenceTracker _sequenceTracker;
    private DialogueReader _dialogueReader;
    private SelectionCursor _selectionCursor;
    private TitleMenu _titleMenu;
    private ConfigMenu _configMenu;
    private SaveLoadMenu _saveLoadMenu;
    private KeyConfigMenu _keyConfigMenu;
    private MessagePanel _messagePanel;
    private BootScreens _bootScreens;
    private ConfidantCard _confidantCard;
    private GenericSelect _genericSelect;
    private JobListings _jobListings;
    private ItemSelect _itemSelect;
    private DartsPartners _dartsPartners;
    private Crossword _crossword;
    private Darts _darts;
    private DartsRankUp _dartsRankUp;
    private Batting _batting;
    private Fishing _fishing;
    private RetroGames _retroGames;
    private FriendSelect _friendSelect;
    private MoneyPanel _moneyPanel;
    private VintageShop _vintageShop;
    private MementosShop _mementosShop;
    private RequestBanner _requestBanner;
    private CampRequest _campRequest;
    private MementosCard _mementosCard;
    private EveryoneAnswers _everyoneAnswers;
    private ActivityLog _activityLog;
    private PhanSitePoll _phanSitePoll;
    private SceneTest _sceneTest;
    private BattleTest _battleTest;
    private ModTutorial _modTutorial;
    private AutoAdvance _autoAdvance;
    private HistoryKeys _historyKeys;
    private DialoguePanel _dialoguePanel;
    private BookMenu _bookMenu;
    private DenMusic _denMusic;
    private DenMovies _denMovies;
    private DenGallery _denGallery;
    private DenAwards _denAwards;
    private Tycoon _tycoon;
    private DenPalaceMaker _denPalaceMaker;
    private StatUpPanel _statUpPanel;
    private CraftMenu _craftMenu;
    private ItemGetPanel _itemGetPanel;
    private AssistMenu _assistMenu;
    private HideoutMenu _hideoutMenu;
    private VelvetMenus _velvetMenus;
    private FusionScreens _fusionScreens;
    private StatusPagePanel _statusPagePanel;
    private ChallengeBattle _challengeBattle;
    private InfiltrationLog _infiltrationLog;
    private ThiefAssist _thiefAssist;
    private PasscodePad _passcodePad;
    private VaultSwitches _vaultSwitches;
    private PersonaStockFull _personaStockFull;
    private Components.Battle.BattleCommand _battleCommand;
    private Components.Battle.BattleKeys _battleKeys;
    private Components.Battle.BattleSkills _battleSkills;
    private Components.Battle.BattleFeed _battleFeed;
    private Components.Battle.BattlePanels _battlePanels;
    private Components.Battle.BattleParty _battleParty;
    private Components.Battle.ChallengeResult _challengeResult;
    private Components.Battle.SpecialOrder _specialOrder;
    private Components.Battle.BattleGoals _battleGoals;
#if HELD_OUT
    private Components.Battle.BattleStrip _battleStrip;
#endif
    private PersonaLevelUp _personaLevelUp;
    private Components.Battle.BattleHoldUp _battleHoldUp;
#if HELD_OUT
    private Components.Battle.BattleResults _battleResults;
#endif
    private Components.Battle.BattleItems _battleItems;
    private Components.Battle.BattleOrder _battleOrder;
#if HELD_OUT
    private Components.Battle.BattleStart _battleStart;
#endif
    private DayChange _dayChange;
    private NetworkPrompt _networkPrompt;
    private ReturnTitlePrompt _returnTitle;
    private PicturePuzzle _picturePuzzle;
    private Components.Navigation.DigitRowWatch _digitRows;
    private NotifyWindow _notifyWindow;
    private NameEntry _nameEntry;
    private DifficultySelect _difficulty;
    private CutsceneDescriptions _cutscenes;
    private AnimeSubtitles _subtitles;
    private OpeningContract _openingContract;
    private CampMenu _campMenu;
    private CampStory _campStory;
    private CampTutorial _campTutorial;
    private CampItem _campItem;
    private CampSkill _campSkill;
    private CampEquip _campEquip;
    private CampPersona _campPersona;
    private CampStats _campStats;
    private CampConfidant _campConfidant;
    private CampCalendar _campCalendar;
    private FieldMap _fieldMap;
    private PhoneChat _phoneChat;
    private TextLog _textLog;
    private PersonaSkillCursor _personaSkillCursor;
    private ShopMenu _shopMenu;
    private PublicShop _publicShop;
    private CheckPrompt _checkPrompt;
    private SayuriPaintings _sayuriPaintings;
    /// <summary>
    /// These are set only when the p5rpc.lib controller was acquired, and only up to the first
    /// failure inside their shared try.
    /// </summary>
    private Components.Navigation.FieldNavigator _fieldNavigator;
    private Components.Navigation.WallTones _wallTones;
    private Components.Navigation.ZoneTracker _zoneTracker;
    private Components.Navigation.SpotSounds _spotSounds;
    private Components.Navigation.MovingCollision _movingCollision;
    private Components.Navigation.MementosTracker _mementosTracker;
    private Components.Navigation.CoverGuide _coverGuide;
    private Components.Navigation.GrappleGuide _grappleGuide;
    private Components.Navigation.SecurityLevel _securityLevel;
    private Components.Navigation.ShadowsIgnore _shadowsIgnore;
    private Components.Navigation.MapCursor _mapCursor;
    private Components.Navigation.MapScreen _mapScreen;
    private Components.Navigation.WallBump _wallBump;
    private Components.Navigation.OpeningWinds _openingWinds;
    private Components.Navigation.ShadowLine _shadowLine;
    private Components.Navigation.ChaseLine _chaseLine;
    private ModMenu _modMenu;
    private SetupWizard _setupWizard;

    /// <summary>
    /// Order matters. Logging, crash handlers, game-data paths, settings, audio and speech come
    /// first, then the library-dependent navigation, then the independent features. The features
    /// after the library block each get their own try, so one failure does not stop the rest.
    /// </summary>
    public Mod(ModContext context)
    {
        _modLoader = context.ModLoader;
        _hooks = context.Hooks;
        _logger = context.Logger;
        _owner = context.Owner;
        _configuration = context.Configuration;
        _modConfig = context.ModConfig;

        // Must run first. The crash handlers below and every later step log through Utils, and the
        // configuration it is given is the one whose ExtractedDataRoot may be rewritten a few
        // lines on.
        Utils.Initialise(_logger, _configuration, _modLoader);

        // A crash on a background thread ends the log without a word. These
        // two handlers write the exception down before the process goes.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject is typed object and need not be an Exception. The cast uses as and
            // every read goes through ?. so the handler itself cannot throw; with a non-Exception
            // object the line is still written, with empty type and message.
            var ex = e.ExceptionObject as Exception;
            // IsTerminating tells whether this crash ends the process; the line is written either
            // way.
            Utils.LogError($"[CRASH] UnhandledException (terminating={e.IsTerminating}): {ex?.GetType().Name}: {ex?.Message}");
            if (ex?.StackTrace != null) Utils.LogError($"[CRASH] {ex.StackTrace}");
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Utils.LogError($"[CRASH] UnobservedTaskException: {e.Exception.GetType().Name}: {e.Exception.Message}");
            if (e.Exception.StackTrace != null) Utils.LogError($"[CRASH] {e.Exception.StackTrace}");
            e.SetObserved();   // do NOT let it take the process down
        };

        // The mod's own folder, as Reloaded reports it.
        Utils.ModDir = _modLoader.GetDirectoryForModId( _modConfig.ModId);

        // A configured folder counts only when it is non-blank and exists at this moment. A path
        // that is set but no longer there falls back to the mod folder below, exactly as if
        // nothing were configured.
        Utils.GameDataCustom = !string.IsNullOrWhiteSpace(_configuration.ExtractedDataRoot)
                               && System.IO.Directory.Exists(_configuration.ExtractedDataRoot);

        // An existing extracted-data folder from the configuration is used as
        // given; otherwise the GameData folder inside this mod is used.
        if (Utils.GameDataCustom)
        {
            // A custom root is judged ready on the presence of BASE/FIELD/DATA beneath it alone.
            // Nothing else under it is looked at, and unlike the fallback branch it is never
            // checked against the installed game.
            Utils.GameDataReady = System.IO.Directory.Exists(
                System.IO.Path.Combine(_configuration.ExtractedDataRoot, "BASE", "FIELD", "DATA"));
        }
        else
        {
            // When no usable folder is configured, the in-memory setting is pointed at this mod's
            // GameData folder. Anything reading ExtractedDataRoot afterwards gets that path
            // instead of the blank or missing one. Nothing here writes the setting back to disk.
            _configuration.ExtractedDataRoot =
                System.IO.Path.Combine(Utils.ModDir, "GameData");

            // The game folder is the directory of the running executable. ProcessPath can be null
            // and GetDirectoryName can return null; either case reaches Ready as an empty string
            // rather than null.
            Utils.GameDataReady = p5r.accessibility.Native.GameDataFiles.Ready(
                Utils.ModDir, System.IO.Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "");
        }
        // This only logs. Extraction is started further down by GameDataSetup.StartIfMissing,
        // after the pad keys, mod menu and setup wizard have been built.
        if (!Utils.GameDataReady)
            Utils.LogError(
                "[GameData] the mod's game data is missing, incomplete or from before a game update: it is extracted again");

        // Settings are loaded before the first ModSettings.GetBool call, which comes a few lines
        // down.
        ModSettings.Load();

        // Sound settings are read before the HRTF dataset and the speech output are opened.
        SoundSettings.Load();

        // HRTF is loaded before anything opens a channel.
        p5r.accessibility.Audio.NavAudio.LoadHrtf();

        // Beacons spatialise only when the dataset actually loaded and the
        // player has not turned it off.
        var hrtf = p5r.accessibility.Audio.NavAudio.Hrtf != null
                   && ModSettings.GetBool("hrtf_3d", true);
        // Set once here, after the HRTF dataset and the sound settings are loaded. Both must
        // agree: the dataset has to have loaded and hrtf_3d, which defaults to on, must not be
        // turned off.
        p5r.accessibility.Audio.BeaconVoice.Hrtf3D = hrtf;
        // The speech output is opened before anything speaks.
        p5r.accessibility.Components.Voice.PrismOutput.Open(Utils.ModDir,
            ModSettings.GetBool("windows_voice", true));
        // Using is null when no output was opened; the log then reads "nothing" instead of
        // failing.
        Utils.Log("[Speech] speaking through " + (p5r.accessibility.Components.Voice.PrismOutput.Using ?? "nothing"));
        // Spoken only after PrismOutput.Open, so it goes through whichever output was chosen
        // there.
        Speech.Say("Unseen Desire loaded", interrupt: true);

        p5r.accessibility.Native.GameText.Initialise();

        // The controller comes back as a weak reference. It is null when no loaded mod publishes
        // IP5RLib, and TryGetTarget can still fail when the target is gone; both cases take the
        // else branch.
        var controller = _modLoader.GetController<IP5RLib>();
        if (controller != null && controller.TryGetTarget(out _p5rLib))
        {
            Utils.Log("[p5rpc.lib] IP5RLib controller acquired.");

            // Built only when the library is present; otherwise this field stays null for the life
            // of the mod.
            _sequenceTracker = new SequenceTracker(_p5rLib);

            // The navigation stack needs the flow caller; a failure here must
            // never abort the menus.
            try
            {
                // Flow is set up before any navigation component is built. The whole group shares
                // one try, so an exception leaves the fields after the failing line null while
                // those already built stay in place, and the camera is not started.
                p5r.accessibility.Native.Flow.Initialise(_p5rLib.FlowCaller);

                _fieldNavigator = new p5r.accessibility.Components.Navigation.FieldNavigator();
                _wallTones = new p5r.accessibility.Components.Navigation.WallTones();
                _zoneTracker = new p5r.accessibility.Components.Navigation.ZoneTracker();
                _spotSounds = new p5r.accessibility.Components.Navigation.SpotSounds();
                _movingCollision = new p5r.accessibility.Components.Navigation.MovingCollision();
                _mementosTracker = new p5r.accessibility.Components.Navigation.MementosTracker();
                _coverGuide = new p5r.accessibility.Components.Navigation.CoverGuide();
                _grappleGuide = new p5r.accessibility.Components.Navigation.GrappleGuide();
                _securityLevel = new p5r.accessibility.Components.Navigation.SecurityLevel();
                _shadowsIgnore = new p5r.accessibility.Components.Navigation.ShadowsIgnore();
                _mapCursor = new p5r.accessibility.Components.Navigation.MapCursor();
                _mapScreen = new p5r.accessibility.Components.Navigation.MapScreen();
                _wallBump = new p5r.accessibility.Components.Navigation.WallBump();
                _openingWinds = new p5r.accessibility.Components.Navigation.OpeningWinds();
                _shadowLine = new p5r.accessibility.Components.Navigation.ShadowLine();
                _chaseLine = new p5r.accessibility.Components.Navigation.ChaseLine();
                // The hold is set before Start, so with the setting on the camera begins already
                // held at 0. The setting defaults to off.
                if (ModSettings.GetBool("always_camera_north", false))
                    Native.Camera.Hold(0);

                Native.Camera.Start();
            }
            catch (Exception ex)
            {
                Utils.LogError($"[Nav] start FAILED: {ex.GetType().Name}: {ex.Message}");
            }
        }
        else
        {
            // Without the library the sequence tracker, the navigation stack and the camera are
            // all skipped. The menu, battle and minigame readers below are still built.
            Utils.LogError("[p5rpc.lib] Failed to acquire IP5RLib controller — Sequencer and flowscript features unavailable. Is the p5rpc.lib mod installed?");
        }

        if (_hooks != null) p5r.accessibility.Input.InputBlock.Install(_hooks);

        // From here on each feature is built in its own try. A failing constructor is logged under
        // its tag and leaves only its own field null; the next one still runs.
        try { p5r.accessibility.Input.PadKeys.Start(); }
        catch (Exception ex) { Utils.LogError($"[PadKeys] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _modMenu = new ModMenu(); }
        catch (Exception ex) { Utils.LogError($"[ModMenu] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _setupWizard = new SetupWizard(); }
        catch (Exception ex) { Utils.LogError($"[Setup] start FAILED: {ex.GetType().Name}: {ex.Message}"); }

        // GameData that is missing is extracted again.
        try { GameDataSetup.StartIfMissing(); }
        catch (Exception ex) { Utils.LogError($"[GameData] start FAILED: {ex.GetType().Name}: {ex.Message}"); }

        // The dialogue reader needs hooks. With no hooks service it is never built and its field
        // stays null.
        if (_hooks != null)
        {
            try { _dialogueReader = new DialogueReader(_hooks); }
            catch (Exception ex) { Utils.LogError($"[Dialogue] hook install FAILED: {ex.GetType().Name}: {ex.Message}"); }
        }
        try { _selectionCursor = new SelectionCursor(); }
        catch (Exception ex) { Utils.LogError($"[Cursor] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _titleMenu = new TitleMenu(); }
        catch (Exception ex) { Utils.LogError($"[Title] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _configMenu = new ConfigMenu(); }
        catch (Exception ex) { Utils.LogError($"[Config] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _saveLoadMenu = new SaveLoadMenu(); }
        catch (Exception ex) { Utils.LogError($"[SaveLoad] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _keyConfigMenu = new KeyConfigMenu(); }
        catch (Exception ex) { Utils.LogError($"[KeyConfig] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _checkPrompt = new CheckPrompt(); }
        catch (Exception ex) { Utils.LogError($"[Check] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _sayuriPaintings = new SayuriPaintings(); }
        catch (Exception ex) { Utils.LogError($"[Sayuri] start FAILED: {ex.GetType().Name}: {ex.Message}"); }

        try { _messagePanel = new MessagePanel(); }
        catch (Exception ex) { Utils.LogError($"[MsgPanel] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _bootScreens = new BootScreens(); }
        catch (Exception ex) { Utils.LogError($"[Boot] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _networkPrompt = new NetworkPrompt(); }
        catch (Exception ex) { Utils.LogError($"[Network] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _returnTitle = new ReturnTitlePrompt(); }
        catch (Exception ex) { Utils.LogError($"[ReturnTitle] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _picturePuzzle = new PicturePuzzle(); }
        catch (Exception ex) { Utils.LogError($"[PicturePuzzle] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        // Lives with the navigation types but is built out here, so it starts even when p5rpc.lib
        // is missing.
        try { _digitRows = new Components.Navigation.DigitRowWatch(); }
        catch (Exception ex) { Utils.LogError($"[DigitRows] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _notifyWindow = new NotifyWindow(); }
        catch (Exception ex) { Utils.LogError($"[Notify] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _cutscenes = new CutsceneDescriptions(); }
        catch (Exception ex) { Utils.LogError($"[Cutscene] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _subtitles = new AnimeSubtitles(); }
        catch (Exception ex) { Utils.LogError($"[Subtitles] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _difficulty = new DifficultySelect(); }
        catch (Exception ex) { Utils.LogError($"[Difficulty] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _nameEntry = new NameEntry(); }
        catch (Exception ex) { Utils.LogError($"[NameEntry] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _openingContract = new OpeningContract(); }
        catch (Exception ex) { Utils.LogError($"[Contract] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _campMenu = new CampMenu(); }
        catch (Exception ex) { Utils.LogError($"[Camp] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _campStory = new CampStory(); }
        catch (Exception ex) { Utils.LogError($"[Story] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _campTutorial = new CampTutorial(); }
        catch (Exception ex) { Utils.LogError($"[TutorialList] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _campItem = new CampItem(); }
        catch (Exception ex) { Utils.LogError($"[Item] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _campSkill = new CampSkill(); }
        catch (Exception ex) { Utils.LogError($"[Skill] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _campEquip = new CampEquip(); }
        catch (Exception ex) { Utils.LogError($"[Equip] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _campPersona = new CampPersona(); }
        catch (Exception ex) { Utils.LogError($"[Persona] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _campStats = new CampStats(); }
        catch (Exception ex) { Utils.LogError($"[Stats] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _campConfidant = new CampConfidant(); }
        catch (Exception ex) { Utils.LogError($"[Confidant] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _confidantCard = new ConfidantCard(); }
        catch (Exception ex) { Utils.LogError($"[Coop] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _genericSelect = new GenericSelect(); }
        catch (Exception ex) { Utils.LogError($"[GenSel] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _jobListings = new JobListings(); }
        catch (Exception ex) { Utils.LogError($"[Jobs] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _itemSelect = new ItemSelect(); }
        catch (Exception ex) { Utils.LogError($"[ItemSel] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _dartsPartners = new DartsPartners(); }
        catch (Exception ex) { Utils.LogError($"[Darts] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _crossword = new Crossword(); }
        catch (Exception ex) { Utils.LogError($"[Crossword] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        // The minigame cue table is set up before any minigame component uses it.
        try { System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(p5r.accessibility.Audio.MinigameCue).TypeHandle); }
        catch (Exception ex) { Utils.LogError($"[MinigameCue] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        // The minigame readers are built after the cue table's static constructor has been forced
        // to run above. A failure there is therefore logged under its own tag before any minigame
        // constructor first touches the table.
        try { _darts = new Darts(); }
        catch (Exception ex) { Utils.LogError($"[Darts] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _dartsRankUp = new DartsRankUp(); }
        catch (Exception ex) { Utils.LogError($"[DartsRankUp] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _batting = new Batting(); }
        catch (Exception ex) { Utils.LogError($"[Batting] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _fishing = new Fishing(); }
        catch (Exception ex) { Utils.LogError($"[Fishing] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _retroGames = new RetroGames(); }
        catch (Exception ex) { Utils.LogError($"[RetroGames] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _friendSelect = new FriendSelect(); }
        catch (Exception ex) { Utils.LogError($"[Friends] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _moneyPanel = new MoneyPanel(); }
        catch (Exception ex) { Utils.LogError($"[Money] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _vintageShop = new VintageShop(); }
        catch (Exception ex) { Utils.LogError($"[Vintage] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _mementosShop = new MementosShop(); }
        catch (Exception ex) { Utils.LogError($"[Jose] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _requestBanner = new RequestBanner(); }
        catch (Exception ex) { Utils.LogError($"[Request] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _campRequest = new CampRequest(); }
        catch (Exception ex) { Utils.LogError($"[Request] list start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _mementosCard = new MementosCard(); }
        catch (Exception ex) { Utils.LogError($"[MementosCard] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _everyoneAnswers = new EveryoneAnswers(); }
        catch (Exception ex) { Utils.LogError($"[EveryoneAnswers] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _activityLog = new ActivityLog(); }
        catch (Exception ex) { Utils.LogError($"[ActivityLog] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _phanSitePoll = new PhanSitePoll(); }
        catch (Exception ex) { Utils.LogError($"[PhanSitePoll] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _historyKeys = new HistoryKeys(); }
        catch (Exception ex) { Utils.LogError($"[History] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _dialoguePanel = new DialoguePanel(); }
        catch (Exception ex) { Utils.LogError($"[DialoguePanel] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _sceneTest = new SceneTest(); }
        catch (Exception ex) { Utils.LogError($"[SceneTest] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _battleTest = new BattleTest(); }
        catch (Exception ex) { Utils.LogError($"[BattleTest] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _modTutorial = new ModTutorial(); }
        catch (Exception ex) { Utils.LogError($"[ModTutorial] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _autoAdvance = new AutoAdvance(); }
        catch (Exception ex) { Utils.LogError($"[Auto] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _bookMenu = new BookMenu(); }
        catch (Exception ex) { Utils.LogError($"[Book] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _denMusic = new DenMusic(); }
        catch (Exception ex) { Utils.LogError($"[DenMusic] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _denMovies = new DenMovies(); }
        catch (Exception ex) { Utils.LogError($"[DenMovies] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _denGallery = new DenGallery(); }
        catch (Exception ex) { Utils.LogError($"[DenGallery] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _denAwards = new DenAwards(); }
        catch (Exception ex) { Utils.LogError($"[DenAwards] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _tycoon = new Tycoon(); }
        catch (Exception ex) { Utils.LogError($"[Tycoon] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _denPalaceMaker = new DenPalaceMaker(); }
        catch (Exception ex) { Utils.LogError($"[PalaceMaker] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _statUpPanel = new StatUpPanel(); }
        catch (Exception ex) { Utils.LogError($"[StatUp] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _craftMenu = new CraftMenu(); }
        catch (Exception ex) { Utils.LogError($"[Craft] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _itemGetPanel = new ItemGetPanel(); }
        catch (Exception ex) { Utils.LogError($"[ItemGet] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _assistMenu = new AssistMenu(); }
        catch (Exception ex) { Utils.LogError($"[Assist] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _hideoutMenu = new HideoutMenu(); }
        catch (Exception ex) { Utils.LogError($"[Hideout] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _velvetMenus = new VelvetMenus(); }
        catch (Exception ex) { Utils.LogError($"[Velvet] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _fusionScreens = new FusionScreens(); }
        catch (Exception ex) { Utils.LogError($"[Fusion] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _statusPagePanel = new StatusPagePanel(); }
        catch (Exception ex) { Utils.LogError($"[StatusPagePanel] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _challengeBattle = new ChallengeBattle(); }
        catch (Exception ex) { Utils.LogError($"[Challenge] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _infiltrationLog = new InfiltrationLog(); }
        catch (Exception ex) { Utils.LogError($"[InfiltrationLog] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _thiefAssist = new ThiefAssist(); }
        catch (Exception ex) { Utils.LogError($"[ThiefAssist] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _passcodePad = new PasscodePad(); }
        catch (Exception ex) { Utils.LogError($"[PasscodePad] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _vaultSwitches = new VaultSwitches(); }
        catch (Exception ex) { Utils.LogError($"[VaultSwitches] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _personaStockFull = new PersonaStockFull(); }
        catch (Exception ex) { Utils.LogError($"[StockFull] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _battleCommand = new Components.Battle.BattleCommand(); }
        catch (Exception ex) { Utils.LogError($"[BattleCommand] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _battleKeys = new Components.Battle.BattleKeys(); }
        catch (Exception ex) { Utils.LogError($"[BattleKeys] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _battleSkills = new Components.Battle.BattleSkills(); }
        catch (Exception ex) { Utils.LogError($"[BattleSkills] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _battleFeed = new Components.Battle.BattleFeed(); }
        catch (Exception ex) { Utils.LogError($"[BattleFeed] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _battlePanels = new Components.Battle.BattlePanels(); }
        catch (Exception ex) { Utils.LogError($"[BattlePanels] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _battleParty = new Components.Battle.BattleParty(); }
        catch (Exception ex) { Utils.LogError($"[BattleParty] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _challengeResult = new Components.Battle.ChallengeResult(); }
        catch (Exception ex) { Utils.LogError($"[ChallengeResult] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _specialOrder = new Components.Battle.SpecialOrder(); }
        catch (Exception ex) { Utils.LogError($"[SpecialOrder] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _battleGoals = new Components.Battle.BattleGoals(); }
        catch (Exception ex) { Utils.LogError($"[BattleGoals] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
#if HELD_OUT
        try { _battleStrip = new Components.Battle.BattleStrip(); }
        catch (Exception ex) { Utils.LogError($"[BattleStrip] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
#endif
        try { _personaLevelUp = new PersonaLevelUp(); }
        catch (Exception ex) { Utils.LogError($"[PersonaLevelUp] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _battleHoldUp = new Components.Battle.BattleHoldUp(); }
        catch (Exception ex) { Utils.LogError($"[BattleHoldUp] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
#if HELD_OUT
        try { _battleResults = new Components.Battle.BattleResults(); }
        catch (Exception ex) { Utils.LogError($"[BattleResults] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
#endif
        try { _battleItems = new Components.Battle.BattleItems(); }
        catch (Exception ex) { Utils.LogError($"[BattleItems] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _battleOrder = new Components.Battle.BattleOrder(); }
        catch (Exception ex) { Utils.LogError($"[BattleOrder] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
#if HELD_OUT
        try { _battleStart = new Components.Battle.BattleStart(); }
        catch (Exception ex) { Utils.LogError($"[BattleStart] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
#endif
        // Speech asks BattleState whether a battle is on.
        Speech.InBattle =
            () => p5r.accessibility.Native.BattleState.InBattle;
        try { _dayChange = new DayChange(); }
        catch (Exception ex) { Utils.LogError($"[Day] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _campCalendar = new CampCalendar(); }
        catch (Exception ex) { Utils.LogError($"[Calendar] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        // Unlike the dialogue reader, this is built even when _hooks is null and receives it as it
        // is.
        try { _fieldMap = new FieldMap(_hooks); }
        catch (Exception ex) { Utils.LogError($"[Map] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _phoneChat = new PhoneChat(); }
        catch (Exception ex) { Utils.LogError($"[Phone] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _textLog = new TextLog(); }
        catch (Exception ex) { Utils.LogError($"[TextLog] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _personaSkillCursor = new PersonaSkillCursor(); }
        catch (Exception ex) { Utils.LogError($"[SkillCursor] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _shopMenu = new ShopMenu(); }
        catch (Exception ex) { Utils.LogError($"[Shop] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
        try { _publicShop = new PublicShop(); }
        catch (Exception ex) { Utils.LogError($"[PublicShop] start FAILED: {ex.GetType().Name}: {ex.Message}"); }
    }

    #region Standard Overrides
    /// <summary>
    /// Only the stored reference is swapped. Components built in the constructor are not rebuilt.
    /// The ExtractedDataRoot fallback applied at start is not applied to the new object either, so
    /// it carries whatever the new configuration holds.
    /// </summary>
    public override void ConfigurationUpdated(Config configuration)
    {
        // Apply settings from configuration.
        _configuration = configuration;
        // Writes through the Reloaded logger directly, not through Utils.
        _logger.WriteLine($"[{_modConfig.ModId}] Config Updated: Applying");
    }
    #endregion

    #region For Exports, Serialization etc.
#pragma warning disable CS8618
    /// <summary>
    /// Leaves every field null and starts nothing. The warning is suppressed because the
    /// non-nullable fields are never assigned here.
    /// </summary>
    public Mod()
#pragma warning restore CS8618
    {
    }
#endregion
}
