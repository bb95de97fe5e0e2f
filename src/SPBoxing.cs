/*
 * Runs a boxing mini-game. Ring markers are read from a settings file and drawn every tick.
 * Standing near one opens a menu where the player can fight an opponent, bet on a fight between
 * two AI peds, or start or continue a career saved to a second settings file. While a menu is
 * open, selector changes go into a queue that swaps in preview peds in stages: load the model,
 * spawn it frozen in a ring corner, then crossfade it in. During a fight OnTick calls UpdateFight
 * every tick, which turns game damage into separate round-health pools and steps through intro,
 * fighting and rest until a knockout or a decision. EndFight then settles rewards, bets and career
 * progress, plays the outro with controls locked, and Cleanup removes the fighters and gloves and
 * restores the damage modifiers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using App.Strings;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using LemonUI;
using LemonUI.Menus;

/// <summary>
/// Runs at a 10 ms interval with all state in instance fields. Long steps such as spawning, corner
/// walks and outros call Wait from inside the tick, so the tick that started them stays suspended
/// until they finish, and menus, previews and banners are not serviced by OnTick in that time.
/// </summary>
public class SPBoxing : Script
{
    /// <summary>
    /// Cash paid by EndFight for a player win outside career and spectator fights: 100 on points,
    /// 500 on knockout.
    /// </summary>
    private const int DecisionWinReward = 100;
    private const int KnockoutWinReward = 500;

    /// <summary>
    /// A career opponent's round health is raised by 50 percent plus 50 per rank. Rank 0 therefore
    /// gives 750 and rank 4 gives 250 percent, or 1750.
    /// </summary>
    private const int CareerBonusBase = 50;
    private const int CareerBonusStep = 50;

    #region Leveling/rewards

    /// <summary>
    /// Reputation thresholds read by GetRank from the highest down. At 50 reputation per career
    /// win, rank 1 needs 6 wins and rank 4 needs 60.
    /// </summary>
    private const int RankOneReputation = 300;
    private const int RankTwoReputation = 750;
    private const int RankThreeReputation = 1500;
    private const int RankFourReputation = 3000;

    #endregion

    /// <summary>
    /// Game time over which stage 3 of ProcessPreviewQueue fades the incoming preview in and the
    /// outgoing one out.
    /// </summary>
    private const int PreviewCrossfadeMs = 180;

    /// <summary>
    /// The win banner lasts 10 s and the knockout banner 5 s. Each fades over its last
    /// BannerFadeDuration ms, so the win banner starts fading at 9000 ms.
    /// </summary>
    private const int WinBannerDuration = 10000;
    private const int KnockoutBannerDuration = 5000;
    private const int BannerFadeDuration = 1000;

    /// <summary>
    /// Career wins needed before AdvanceCareer marks the career completed and stops picking
    /// opponents.
    /// </summary>
    private const int CareerWinsToComplete = 5;

    /// <summary>
    /// The preview camera sits 4.2 m along the ped's facing and 0.45 m above its position, aims
    /// 0.35 m above it, and uses a narrow 32 degree field of view.
    /// </summary>
    private const float PreviewCameraDistance = 4.2f;
    private const float PreviewCameraHeight = 0.45f;
    private const float PreviewLookAtHeight = 0.35f;
    private const float PreviewCameraFov = 32f;

    /// <summary>
    /// Round-health pool of the player, and the base that ScaledHealth raises by a bonus
    /// percentage. It is kept apart from the peds' game health, which UpdateFight holds at 200.
    /// </summary>
    private const int MaxRoundHealth = 500;
    /// <summary>
    /// In spectator fights a round also ends early once either fighter's pool is at or below this
    /// value and below its value at the round's start.
    /// </summary>
    private const int StandingHealthThreshold = 80;
    /// <summary>
    /// Each point of game health a ped loses is multiplied by this before coming off its round
    /// pool. Every tick in which health dropped costs at least 1.
    /// </summary>
    private const float PlayerDamageScale = 0.35f;
    private const float SpectatorDamageScale = 0.3f;

    /// <summary>
    /// Bone ids passed to GetPedBoneIndex in AttachGloves. One glove prop is attached to each, with
    /// offsets that differ only in the sign of the z offset and of the last rotation.
    /// </summary>
    private const int FirstGloveBone = 61007;
    private const int SecondGloveBone = 43810;

    #region Native hashes

    /// <summary>
    /// Native function hashes called through Function.Call after a cast to Hash. Each constant is
    /// named after the native it invokes.
    /// </summary>
    private const ulong RequestCollisionAtCoord = 0x07503F7948F491A7;
    private const ulong PrepareCollisionAtCoord = 0x4448EB75B4904BDB;
    private const ulong FreezeEntityPosition = 0x428CA6DBD1094446;
    private const ulong SetEntityCollision = 0x1A9205C1B9EE827F;
    private const ulong SetPedCanRagdoll = 0xB128377056A54E2A;
    private const ulong HasCollisionLoadedAroundEntity = 0xE9676F61BC0B3321;
    private const ulong ClearPedTasksImmediately = 0xAAA34F8A7CB32098;
    private const ulong SetEntityVelocity = 0x1C99BB7B6E96D16F;
    private const ulong SetBlockingOfNonTemporaryEvents = 0x9F8AA94D6D97DBF4;
    private const ulong SetPedCanBeTargetted = 0x63F58F7C80513AAD;
    private const ulong SetPedFleeAttributes = 0x70A2D1137C8ED7C9;
    private const ulong SetPedCombatAttributes = 0x9F7794730795E019;
    private const ulong TaskStandStill = 0x919BE13EED931959;
    private const ulong SetEntityInvincible = 0x3882114BDE571AD4;
    private const ulong DetachEntity = 0x961AC54BF0613F5D;
    private const ulong SetEntityAsMissionEntity = 0xAD738C3085FE7E11;
    private const ulong SetEntityAlpha = 0x44A0870B7E92D7C0;
    private const ulong SetEntityVisible = 0xEA1C610A04DB6BBB;
    private const ulong SetEntityCoordsNoOffset = 0x239A3351AC1DA385;
    private const ulong ResetEntityAlpha = 0x9B1E824FFBB7027A;
    private const ulong ClearPedSecondaryTask = 0x176CECF6F920D707;
    private const ulong ClearPedTasks = 0xE1EF3C1216AFF2CD;
    private const ulong SetPedCombatMovement = 0x4D9CA1009AFBD057;
    private const ulong SetPedCombatRange = 0x3C606747B23E497B;
    private const ulong SetEntityNoCollisionEntity = 0xA53ED5520C07654A;
    private const ulong IsScreenFadedOut = 0xB16FCE9DDC7BA182;
    private const ulong DoScreenFadeOut = 0x891B5B39AC6302AF;
    private const ulong DoScreenFadeIn = 0xD4E8E24955024033;
    private const ulong SetPedToRagdoll = 0xAE99FB955581844A;
    private const ulong RequestAnimDict = 0xD3BD40951412FEF6;
    private const ulong HasAnimDictLoaded = 0xD031A9162D01088C;
    private const ulong TaskPlayAnim = 0xEA47FE3719165B94;
    private const ulong TaskGoStraightToCoord = 0xD76B57B44F1E6F8B;
    private const ulong SetTextFont = 0x66E0276CC5F6B9DA;
    private const ulong SetTextScale = 0x07C837F9A01C34C9;
    private const ulong SetTextColour = 0xBE6B23FFA53FB442;
    private const ulong SetTextCentre = 0xC02F4DBFB51D988B;
    private const ulong SetTextDropShadow = 0x1CA3E9EAC9D93E5E;
    private const ulong SetTextOutline = 0x2513DFB0FB8400FE;
    private const ulong BeginTextCommandDisplayText = 0x25FBB336DF1804CB;
    private const ulong AddTextComponentString = 0x6C188BE134E074AA;
    private const ulong EndTextCommandDisplayText = 0xCD015E5BB0D96A57;
    private const ulong DrawRect = 0x3A618A217E5154F0;
    private const ulong SetEntityMaxHealth = 0x166E7CF68597D8B5;
    private const ulong SetAiMeleeDamageModifier = 0x66460DEDDD417254;
    private const ulong SetPlayerMeleeDamageModifier = 0x4A3DC7ECCC321032;
    private const ulong AttachEntityToEntity = 0x6B9BBD38AB0796DF;
    private const ulong GetPedBoneIndex = 0x3F428D08BE5AAE31;
    private const ulong DisableControlAction = 0xFE99B66D079CF6BC;
    private const ulong SetEntityHeading = 0x8E2530AA8ADA980E;

    #endregion

    /// <summary>
    /// Game time after which OnTick next saves career progress during a career fight. Each save
    /// moves it 5000 ms ahead, and it starts at 0, so the first check passes at once.
    /// </summary>
    private int nextCareerSaveTime;

    #region Career state

    /// <summary>
    /// careerRunActive and careerCompleted persist on disk and decide whether the career menu item
    /// continues a saved run or starts a new one.
    /// </summary>
    private bool careerRunActive;
    private bool careerCompleted;
    private int careerWins;
    /// <summary>
    /// Set when the career item is used and cleared by Cleanup. It marks only the current fight as
    /// a career fight, unlike careerRunActive, which survives between sessions.
    /// </summary>
    private bool careerMode;
    /// <summary>
    /// Persisted career reputation, raised 50 per career win and mapped to a rank by GetRank.
    /// currentRank holds the last rank announced, so CheckRankUp fires only on a rise.
    /// </summary>
    private int reputation;
    private int currentRank;

    /// <summary>
    /// Snapshot of an in-progress career fight. SaveCareer writes it and StartFight restores it on
    /// resume; LoadCareer clamps the round and health values to at least 1.
    /// </summary>
    private string savedOpponentModel = StringTable.GetCachedString0();
    private int savedRound = 1;
    private int savedRoundCount = 3;
    private int savedLeftRoundWins;
    private int savedRightRoundWins;
    private int savedPlayerHealth = MaxRoundHealth;
    private int savedOpponentHealth = MaxRoundHealth;

    /// <summary>
    /// Cash per career win, indexed by currentRank after the rank-up check. A win that lifts
    /// reputation from 700 to 750 already pays the rank 2 amount of 10000.
    /// </summary>
    private readonly int[] rankRewards = new int[] { 1000, 5000, 10000, 15000, 20000 };

    #endregion

    // Preview swap queue
    private class PreviewSwapRequest
    {
        public int Slot;            // 0 = opponent, 1 = left fighter, 2 = right fighter
        public string ModelName;
        public Vector4 SpawnPoint;
        public bool FocusCamera;
        /// <summary>
        /// Sequence number copied from previewRequestCounter when the request is queued.
        /// </summary>
        public int RequestId;
    }

    /// <summary>
    /// Pending preview swaps. QueuePreview drops any older request for the same slot, so the queue
    /// holds at most one per slot. activePreview is the request currently being worked through.
    /// </summary>
    private readonly Queue<PreviewSwapRequest> previewQueue = new Queue<PreviewSwapRequest>();
    private PreviewSwapRequest activePreview;
    private int previewRequestCounter;
    /// <summary>
    /// Stage of activePreview: 0 resolves and requests the model, 1 waits for it to load, 2 spawns
    /// the incoming ped, 3 crossfades. previewStageStartTime is the game time the current stage
    /// began.
    /// </summary>
    private int previewStage;
    private int previewStageStartTime;
    /// <summary>
    /// default(Model) means no model has been resolved yet. Stage 1 and the finish and cancel paths
    /// test against it before releasing a model.
    /// </summary>
    private Model previewModel = default(Model);
    /// <summary>
    /// During a swap, the new ped for the slot and the one it replaces. The outgoing ped is deleted
    /// when the crossfade completes.
    /// </summary>
    private Ped previewIncomingPed;
    private Ped previewOutgoingPed;
    /// <summary>
    /// Spawn point from the request, and the same point 0.35 m higher, where the ped is created
    /// before being moved down to the spawn point.
    /// </summary>
    private Vector3 previewSpawnPosition;
    private Vector3 previewCreatePosition;

    /// <summary>
    /// Round health of each side when the current round began. The round goes to whichever side
    /// lost less relative to these values.
    /// </summary>
    private int leftRoundStartHealth;
    private int rightRoundStartHealth;

    // Health bonus selectors (percent)
    private NativeListItem<int> opponentHealthSelector;
    private NativeListItem<int> leftHealthSelector;
    private NativeListItem<int> rightHealthSelector;
    /// <summary>
    /// Percentages added to MaxRoundHealth for the opponent and the two spectator fighters. They
    /// start at 10, matching each selector's first entry, so the default pool is 550.
    /// </summary>
    private int opponentHealthBonus = 10;
    private int leftHealthBonus = 10;
    private int rightHealthBonus = 10;

    #region Banners

    /// <summary>
    /// While active, each banner is drawn every tick by DrawWinBanner or DrawKnockoutBanner, timed
    /// from its start time.
    /// </summary>
    private bool winBannerActive;
    private int winBannerStartTime;

    private bool knockoutBannerActive;
    private int knockoutBannerStartTime;

    /// <summary>
    /// Sound players built from paths in the string table. The win and knockout sounds are loaded
    /// asynchronously in the constructor. Every Play call is wrapped in a try block, so a missing
    /// or broken file is ignored.
    /// </summary>
    private readonly SoundPlayer winSound = new SoundPlayer(StringTable.GetCachedString1());
    private readonly SoundPlayer knockoutSound = new SoundPlayer(StringTable.GetCachedString2());
    private readonly SoundPlayer rankUpSound = new SoundPlayer(StringTable.GetCachedString5());

    #endregion

    /// <summary>
    /// Main-menu items. UpdateCareerItem rewrites careerItem's title and description to match the
    /// saved career state.
    /// </summary>
    private NativeItem careerItem;
    private NativeItem rankItem;

    /// <summary>
    /// Map blips, one per ring marker, rebuilt by CreateRingBlips.
    /// </summary>
    private readonly List<Blip> ringBlips = new List<Blip>();

    #region Previews

    /// <summary>
    /// Model names from LoadPedList, already filtered by IsBlockedModel and deduplicated ignoring
    /// case. The menu selectors are built from this array and their indexes are used to read it.
    /// </summary>
    private string[] pedModels;
    /// <summary>
    /// Currently chosen models for the spectator fighters and the player's opponent. LoadPedList
    /// overwrites these initial values.
    /// </summary>
    private string leftModel = StringTable.GetCachedString0();
    private string rightModel = StringTable.GetCachedString3();
    private string opponentModel = StringTable.GetCachedString0();

    /// <summary>
    /// Frozen, invincible preview peds standing in the ring corners while menus are open. Starting
    /// a fight takes over these peds instead of spawning new ones.
    /// </summary>
    private Ped leftPreviewPed;
    private Ped rightPreviewPed;
    private Ped opponentPreviewPed;
    /// <summary>
    /// Scripted camera aimed at the focused preview. previewCameraActive records whether it was
    /// made the rendering camera, so DestroyPreviewCamera knows to hand rendering back.
    /// </summary>
    private Camera previewCamera;
    private bool previewCameraActive;

    /// <summary>
    /// Menu visibility on the previous tick. UpdateMenuPreviews compares it with the current tick
    /// to detect menus opening and closing.
    /// </summary>
    private bool fightMenuWasOpen;
    private bool spectateMenuWasOpen;
    private bool mainMenuWasOpen;

    #endregion

    #region Fight state

    /// <summary>
    /// True from StartFight or StartSpectatorFight until EndFight or a failed start. While it is
    /// set, OnTick runs UpdateFight and the preview queue is held.
    /// </summary>
    private bool fightActive;
    /// <summary>
    /// Decides which peds form the left and right sides: the player and opponent, or leftFighter
    /// and rightFighter.
    /// </summary>
    private bool spectatorFight;
    /// <summary>
    /// Message drawn by OnTick until messageEndTime, set through ShowMessage.
    /// </summary>
    private bool messageVisible;
    private string messageText = StringTable.GetCachedString4();
    private int messageEndTime;

    /// <summary>
    /// Round settings in rounds and seconds. roundEndTime is the game time when the running round
    /// or rest period ends, and UpdateFight derives its countdown from it.
    /// </summary>
    private int roundCount = 3;
    private int currentRound;
    private int roundDuration = 60;
    private int roundEndTime;
    /// <summary>
    /// True between rounds while the fighters rest in their corners. UpdateFight only counts down
    /// during it.
    /// </summary>
    private bool restPeriod;
    private int restDuration = 35;
    /// <summary>
    /// Rounds won by each side. A knockout adds every remaining round, including the current one,
    /// to the winner.
    /// </summary>
    private int leftRoundWins;
    private int rightRoundWins;

    /// <summary>
    /// True while both fighters walk to the ring centre before a round. BeginFighting clears it
    /// once introEndTime passes.
    /// </summary>
    private bool introActive;
    private int introEndTime;
    /// <summary>
    /// Midpoint of the selected ring's two corners. It is the intro walk target and the outro
    /// position.
    /// </summary>
    private Vector3 ringCenter;

    /// <summary>
    /// Bet state for spectator fights. betSide 1 backs the left fighter and 2 the right; the stake
    /// is taken when the fight is started.
    /// </summary>
    private bool betPlaced;
    private int betSide;
    private int betAmount = 100;

    /// <summary>
    /// Fight peds: opponent in player fights, leftFighter and rightFighter in spectator fights.
    /// </summary>
    private Ped opponent;
    private Ped leftFighter;
    private Ped rightFighter;

    /// <summary>
    /// Round-health pools for the left and right sides, kept apart from the peds' game health.
    /// </summary>
    private int leftHealth;
    private int rightHealth;

    /// <summary>
    /// Every glove prop created, kept alongside pedGloves, which maps each ped to its own pair.
    /// Cleanup deletes whatever is left in this list.
    /// </summary>
    private readonly List<Prop> gloveProps = new List<Prop>();
    private readonly Dictionary<Ped, List<Prop>> pedGloves = new Dictionary<Ped, List<Prop>>();
    /// <summary>
    /// Shared by both prop-mode selectors, so whichever changed last decides.
    /// </summary>
    private bool glovesEnabled = true;

    /// <summary>
    /// Melee damage modifiers used during a fight. playerMeleeModifier sets both the AI and the
    /// player modifier in player fights; spectateMeleeModifier sets the AI one in spectator fights.
    /// Cleanup puts both back to 1.
    /// </summary>
    private float playerMeleeModifier = 0.1f;
    private float spectateMeleeModifier = 0.25f;

    #endregion

    #region Rings

    /// <summary>
    /// LoadRings fills these lists, one entry per ring section; the W component of a corner is a
    /// heading. A value is added to its list only if it parses, so the lists can differ in length.
    /// The accessors below fall back to the first entry when ringIndex is out of range.
    /// </summary>
    private List<Vector3> ringMarkers = new List<Vector3>();
    private List<Vector4> leftCorners = new List<Vector4>();
    private List<Vector4> rightCorners = new List<Vector4>();
    /// <summary>
    /// Index of the ring whose marker the player used to open the menu. It is set from the nearest
    /// marker in OnTick.
    /// </summary>
    private int ringIndex;

    #endregion

    #region Menu

    private readonly ObjectPool menuPool = new ObjectPool();
    private readonly NativeMenu mainMenu;
    private readonly NativeMenu spectateMenu;
    private readonly NativeListItem<int> betAmountSelector;
    private readonly NativeListItem<string> betSideSelector;
    private readonly NativeItem moneyItem;
    private readonly NativeItem startSpectateItem;
    private readonly NativeMenu fightMenu;
    private NativeListItem<string> opponentSelector;
    private NativeItem startFightItem;
    private NativeListItem<int> spectateRoundsSelector;
    private NativeListItem<string> spectatePropModeSelector;

    #endregion

    /// <summary>
    /// Titles for ranks 0 to 4, indexed by the rank GetRank returns.
    /// </summary>
    private static readonly string[] RankTitles = new string[]
    {
        StringTable.GetCachedString155(),
        StringTable.GetCachedString156(),
        StringTable.GetCachedString157(),
        StringTable.GetCachedString158(),
        StringTable.GetCachedString159()
    };

    /// <summary>
    /// Marker for ringIndex, or the first marker when the index is out of range. FirstOrDefault on
    /// an empty list yields the zero vector.
    /// </summary>
    private Vector3 CurrentRingMarker
    {
        get
        {
            if (ringIndex < 0 || ringIndex >= ringMarkers.Count)
            {
                return ringMarkers.FirstOrDefault();
            }
            return ringMarkers[ringIndex];
        }
    }

    /// <summary>
    /// Same fallback as CurrentRingMarker, over leftCorners. W is the heading a ped faces in that
    /// corner.
    /// </summary>
    private Vector4 LeftCorner
    {
        get
        {
            if (ringIndex < 0 || ringIndex >= leftCorners.Count)
            {
                return leftCorners.FirstOrDefault();
            }
            return leftCorners[ringIndex];
        }
    }

    /// <summary>
    /// Same fallback over rightCorners. The right corner holds the opponent or right fighter and is
    /// also where the opponent preview stands.
    /// </summary>
    private Vector4 RightCorner
    {
        get
        {
            if (ringIndex < 0 || ringIndex >= rightCorners.Count)
            {
                return rightCorners.FirstOrDefault();
            }
            return rightCorners[ringIndex];
        }
    }

    /// <summary>
    /// Rings, career state and the model list are all loaded before any menu is built. The
    /// selectors are built from pedModels, and the career item's text depends on the loaded career
    /// state.
    /// </summary>
    public SPBoxing()
    {
        Interval = 10;
        Tick += OnTick;
        KeyDown += OnKeyDown;
        // Sound load failures are swallowed, so the script still starts without audio.
        try
        {
            winSound.LoadAsync();
        }
        catch
        {
        }
        try
        {
            knockoutSound.LoadAsync();
        }
        catch
        {
        }
        LoadRings();
        LoadCareer();
        LoadPedList();
        // Recomputed after LoadCareer, so the rank matches reputation even if loading failed
        // partway through.
        currentRank = GetRank(reputation);
        ringIndex = 0;
        CreateRingBlips();
        if (ringMarkers.Count > 0)
        {
            ringCenter = GetRingCenter();
        }

        mainMenu = new NativeMenu(StringTable.GetCachedString6());
        mainMenu.Banner.Color = Color.Teal;

        // Fight menu
        fightMenu = new NativeMenu(StringTable.GetCachedString7(), StringTable.GetCachedString7());
        mainMenu.AddSubMenu(fightMenu);
        fightMenu.Banner.Color = Color.Teal;
        // Starts on the first model, which is also what LoadPedList put in opponentModel.
        opponentSelector = new NativeListItem<string>(StringTable.GetCachedString8(), pedModels);
        opponentSelector.ItemChanged += OnOpponentChanged;
        // Bonus percentages from 10 to 100. Index 0 matches the field default of 10.
        opponentHealthSelector = new NativeListItem<int>(StringTable.GetCachedString9(), new int[] { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 });
        opponentHealthSelector.SelectedIndex = 0;
        opponentHealthSelector.ItemChanged += OnOpponentHealthChanged;
        NativeListItem<int> roundCountSelector = new NativeListItem<int>(StringTable.GetCachedString10(), new int[] { 1, 2, 3, 4, 5 });
        // Index 2 selects 3 rounds.
        roundCountSelector.SelectedIndex = 2;
        roundCountSelector.ItemChanged += (sender, args) =>
        {
            roundCount = roundCountSelector.SelectedItem;
        };
        NativeListItem<string> propModeSelector = new NativeListItem<string>(StringTable.GetCachedString11(), new string[] { StringTable.GetCachedString12(), StringTable.GetCachedString13() });
        propModeSelector.SelectedIndex = 0;
        // Index 0 turns gloves on. The change is applied at once to the opponent preview, the
        // player and any current opponent.
        propModeSelector.ItemChanged += (sender, args) =>
        {
            glovesEnabled = propModeSelector.SelectedIndex == 0;
            ApplyGloveMode(opponentPreviewPed);
            ApplyGloveMode(Game.Player.Character);
            ApplyGloveMode(opponent);
        };
        startFightItem = new NativeItem(StringTable.GetCachedString14());
        startFightItem.Activated += OnStartFightActivated;
        fightMenu.Add(opponentSelector);
        fightMenu.Add(opponentHealthSelector);
        fightMenu.Add(roundCountSelector);
        fightMenu.Add(propModeSelector);
        fightMenu.Add(startFightItem);
        menuPool.Add(fightMenu);

        // Spectate / bet menu
        spectateMenu = new NativeMenu(StringTable.GetCachedString15(), StringTable.GetCachedString15());
        mainMenu.AddSubMenu(spectateMenu);
        spectateMenu.Banner.Color = Color.Teal;
        NativeListItem<string> leftFighterSelector = new NativeListItem<string>(StringTable.GetCachedString16(), pedModels);
        // A preview is queued only while the spectate menu is visible. Otherwise the choice is
        // only stored and is used when the menu next opens or the fight starts.
        leftFighterSelector.ItemChanged += (sender, args) =>
        {
            leftModel = pedModels[leftFighterSelector.SelectedIndex];
            if (spectateMenu.Visible)
            {
                QueuePreview(1, leftModel, LeftCorner, true);
            }
        };
        NativeListItem<string> rightFighterSelector = new NativeListItem<string>(StringTable.GetCachedString17(), pedModels);
        // Starts on the entry matching rightModel, which LoadPedList set to the second model when
        // there is one.
        rightFighterSelector.SelectedIndex = Array.IndexOf(pedModels, rightModel);
        rightFighterSelector.ItemChanged += (sender, args) =>
        {
            rightModel = pedModels[rightFighterSelector.SelectedIndex];
            if (spectateMenu.Visible)
            {
                QueuePreview(2, rightModel, RightCorner, true);
            }
        };
        leftHealthSelector = new NativeListItem<int>(StringTable.GetCachedString18(), new int[] { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 });
        leftHealthSelector.SelectedIndex = 0;
        leftHealthSelector.ItemChanged += OnLeftHealthChanged;
        rightHealthSelector = new NativeListItem<int>(StringTable.GetCachedString19(), new int[] { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 });
        rightHealthSelector.SelectedIndex = 0;
        rightHealthSelector.ItemChanged += OnRightHealthChanged;
        spectateRoundsSelector = new NativeListItem<int>(StringTable.GetCachedString10(), new int[] { 1, 2, 3, 4, 5 });
        spectateRoundsSelector.SelectedIndex = 2;
        spectateRoundsSelector.ItemChanged += OnSpectateRoundsChanged;
        spectatePropModeSelector = new NativeListItem<string>(StringTable.GetCachedString11(), new string[] { StringTable.GetCachedString12(), StringTable.GetCachedString13() });
        spectatePropModeSelector.SelectedIndex = 0;
        spectatePropModeSelector.ItemChanged += OnSpectatePropModeChanged;
        betSideSelector = new NativeListItem<string>(StringTable.GetCachedString20(), new string[] { StringTable.GetCachedString21(), StringTable.GetCachedString22(), StringTable.GetCachedString23() });
        // Stake choices. 0 is allowed and is the starting index, so choosing a side with a 0 stake
        // moves no money either way.
        betAmountSelector = new NativeListItem<int>(StringTable.GetCachedString24(), new int[] { 0, 100, 200, 300, 400, 500, 600, 700, 800, 900, 1000, 2000, 3000, 4000, 5000, 6000, 7000, 8000, 9000, 10000 });
        // Display only. OnTick rewrites its title with the player's cash while the main or
        // spectate menu is open.
        moneyItem = new NativeItem(StringTable.GetCachedString25()) { Enabled = false };
        startSpectateItem = new NativeItem(StringTable.GetCachedString14());
        startSpectateItem.Activated += OnStartSpectateActivated;
        spectateMenu.Add(leftFighterSelector);
        spectateMenu.Add(rightFighterSelector);
        spectateMenu.Add(leftHealthSelector);
        spectateMenu.Add(rightHealthSelector);
        spectateMenu.Add(spectateRoundsSelector);
        spectateMenu.Add(spectatePropModeSelector);
        spectateMenu.Add(betSideSelector);
        spectateMenu.Add(betAmountSelector);
        spectateMenu.Add(moneyItem);
        spectateMenu.Add(startSpectateItem);

        // Career / rank
        careerItem = new NativeItem(StringTable.GetCachedString26());
        careerItem.Activated += OnCareerActivated;
        mainMenu.Add(careerItem);
        UpdateCareerItem();
        rankItem = new NativeItem(StringTable.GetCachedString27());
        rankItem.Activated += OnRankActivated;
        mainMenu.Add(rankItem);
        // Both submenus are added to the pool as well, so menuPool.Process in OnTick draws and
        // handles whichever one is open.
        menuPool.Add(mainMenu);
        menuPool.Add(spectateMenu);
    }

    /// <summary>
    /// Shows the continue text with wins so far while a run is active and unfinished, and the start
    /// text otherwise. Returns early if the item has not been built yet.
    /// </summary>
    private void UpdateCareerItem()
    {
        if (careerItem == null)
        {
            return;
        }

        if (careerRunActive && !careerCompleted)
        {
            careerItem.Title = StringTable.GetCachedString28();
            careerItem.Description = string.Format(StringTable.GetCachedString29(), careerWins, CareerWinsToComplete);
            careerItem.Enabled = true;
            return;
        }

        careerItem.Title = StringTable.GetCachedString26();
        careerItem.Description = StringTable.GetCachedString30();
        careerItem.Enabled = true;
    }

    /// <summary>
    /// Picks a random allowed opponent and resets the snapshot to round 1, with a full player pool
    /// and the rank-scaled opponent pool. It saves that, then starts a fresh fight. With no allowed
    /// model it shows a notification and turns career mode off instead.
    /// </summary>
    private void StartNewCareer()
    {
        Random random = new Random();
        string[] candidates = pedModels.Where(model => !IsBlockedModel(model)).ToArray();
        if (candidates.Length == 0)
        {
            Notification.Show(StringTable.GetCachedString31(), false);
            careerMode = false;
            UpdateCareerItem();
            return;
        }
        opponentModel = candidates[random.Next(candidates.Length)];
        careerCompleted = false;
        careerWins = 0;
        careerRunActive = true;
        savedOpponentModel = opponentModel;
        savedRound = 1;
        savedRoundCount = roundCount;
        savedLeftRoundWins = 0;
        savedRightRoundWins = 0;
        savedPlayerHealth = MaxRoundHealth;
        // The opponent pool is 500 raised by 50 plus 50 per rank percent: 1000 at rank 1, 1250 at
        // rank 2.
        savedOpponentHealth = ScaledHealth(CareerOpponentBonus());
        SaveCareer();
        UpdateCareerItem();
        StartFight(false);
    }

    /// <summary>
    /// Resumes the saved career fight, or starts a new career when no unfinished run exists. A
    /// saved model that is now blocked is replaced by the first allowed model, or by a fixed
    /// default name if none is allowed.
    /// </summary>
    private void ContinueCareer()
    {
        if (!careerRunActive || careerCompleted)
        {
            StartNewCareer();
            return;
        }
        opponentModel = savedOpponentModel;
        if (IsBlockedModel(opponentModel))
        {
            opponentModel = pedModels.FirstOrDefault(model => !IsBlockedModel(model)) ?? StringTable.GetCachedString0();
        }
        StartFight(true);
    }

    /// <summary>
    /// Uses the rank from current reputation rather than currentRank, so a rise that CheckRankUp
    /// has not yet announced still counts.
    /// </summary>
    private int CareerOpponentBonus()
    {
        int rank = GetRank(reputation);
        return CareerBonusBase + rank * CareerBonusStep;
    }

    /// <summary>
    /// Converts a heading in degrees to a unit vector on the ground plane. 0 gives (0, 1, 0) and 90
    /// gives (-1, 0, 0), so headings turn counter-clockwise from +Y.
    /// </summary>
    private Vector3 HeadingToDirection(float heading)
    {
        float radians = heading * 3.1415927f / 180f;
        return new Vector3(-(float)Math.Sin(radians), (float)Math.Cos(radians), 0f);
    }

    /// <summary>
    /// Rendering is handed back to the gameplay camera only if this script made the preview camera
    /// active. The camera is then deleted and the field nulled.
    /// </summary>
    private void DestroyPreviewCamera()
    {
        if (previewCameraActive)
        {
            World.RenderingCamera = null;
            previewCameraActive = false;
        }
        if (previewCamera != null && previewCamera.Exists())
        {
            previewCamera.Delete();
        }
        previewCamera = null;
    }

    /// <summary>
    /// Undoes the preview freezes, marks the ped as a mission entity and deletes it. The caller's
    /// field is then nulled through ref, so the slot ends up empty even if the ped was already
    /// gone.
    /// </summary>
    private void DeletePreviewPed(ref Ped ped)
    {
        if (ped != null && ped.Exists())
        {
            RemoveGloves(ped);
            Function.Call((Hash)ClearPedTasksImmediately, ped.Handle);
            Function.Call((Hash)DetachEntity, ped.Handle, true, true);
            Function.Call((Hash)FreezeEntityPosition, ped.Handle, false);
            Function.Call((Hash)SetEntityCollision, ped.Handle, true, true);
            Function.Call((Hash)SetPedCanRagdoll, ped.Handle, true);
            Function.Call((Hash)SetEntityAsMissionEntity, ped.Handle, true, true);
            ped.Delete();
        }
        ped = null;
    }

    /// <summary>
    /// Turns a frozen preview ped into a fighter. It is unfrozen and gets back collision, ragdoll,
    /// targeting and damage, with its motion and tasks stopped, while it keeps blocking permanent
    /// events and holding its task.
    /// </summary>
    private void ReleasePreviewPed(Ped ped)
    {
        if (ped == null || !ped.Exists())
        {
            return;
        }
        Function.Call((Hash)FreezeEntityPosition, ped.Handle, false);
        Function.Call((Hash)SetEntityCollision, ped.Handle, true, true);
        Function.Call((Hash)SetPedCanRagdoll, ped.Handle, true);
        Function.Call((Hash)SetPedCanBeTargetted, ped.Handle, true);
        Function.Call((Hash)SetEntityInvincible, ped.Handle, false);
        ped.IsInvincible = false;
        ped.BlockPermanentEvents = true;
        ped.AlwaysKeepTask = true;
        Function.Call((Hash)SetEntityVelocity, ped.Handle, 0f, 0f, 0f);
        Function.Call((Hash)ClearPedTasksImmediately, ped.Handle);
    }

    private void DeleteOpponentPreview()
    {
        DeletePreviewPed(ref opponentPreviewPed);
    }

    private void DeleteFighterPreviews()
    {
        DeletePreviewPed(ref leftPreviewPed);
        DeletePreviewPed(ref rightPreviewPed);
    }

    private void ClearAllPreviews()
    {
        DestroyPreviewCamera();
        DeleteOpponentPreview();
        DeleteFighterPreviews();
    }

    /// <summary>
    /// Starts the knockout banner clock and plays its sound. DrawKnockoutBanner draws the banner
    /// from OnTick and from inside WaitWithControlsLocked.
    /// </summary>
    private void ShowKnockoutBanner()
    {
        knockoutBannerActive = true;
        knockoutBannerStartTime = Game.GameTime;
        try
        {
            knockoutSound?.Play();
        }
        catch
        {
        }
    }

    private void PlayWinSound()
    {
        try
        {
            winSound?.Play();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deletes the old blips before creating one short-range blip per marker, so calling it again
    /// does not duplicate blips.
    /// </summary>
    private void CreateRingBlips()
    {
        foreach (Blip blip in ringBlips)
        {
            if (blip != null && blip.Exists())
            {
                blip.Delete();
            }
        }
        ringBlips.Clear();
        foreach (Vector3 marker in ringMarkers)
        {
            Blip blip = World.CreateBlip(marker);
            blip.Sprite = (BlipSprite)536;
            blip.Color = (BlipColor)52;
            blip.Scale = 0.7f;
            blip.Name = StringTable.GetCachedString32();
            blip.IsShortRange = true;
            ringBlips.Add(blip);
        }
    }

    /// <summary>
    /// Creates the career file with default content if it is missing, then reads each key with a
    /// fallback. A blocked saved model is replaced, and rounds and pools are clamped to at least 1.
    /// On any exception a notification is shown; fields read before the failure keep their new
    /// values and the rest keep their old ones.
    /// </summary>
    private void LoadCareer()
    {
        try
        {
            string path = StringTable.GetCachedString33();
            if (!File.Exists(path))
            {
                File.WriteAllText(path, StringTable.GetCachedString34());
            }
            ScriptSettings settings = ScriptSettings.Load(path);
            reputation = settings.GetValue(StringTable.GetCachedString35(), StringTable.GetCachedString36(), 0);
            currentRank = GetRank(reputation);
            careerRunActive = settings.GetValue(StringTable.GetCachedString35(), StringTable.GetCachedString37(), false);
            careerCompleted = settings.GetValue(StringTable.GetCachedString35(), StringTable.GetCachedString38(), false);
            careerWins = settings.GetValue(StringTable.GetCachedString35(), StringTable.GetCachedString39(), 0);
            savedOpponentModel = settings.GetValue(StringTable.GetCachedString35(), StringTable.GetCachedString40(), StringTable.GetCachedString0());
            savedRound = settings.GetValue(StringTable.GetCachedString35(), StringTable.GetCachedString41(), 1);
            savedRoundCount = settings.GetValue(StringTable.GetCachedString35(), StringTable.GetCachedString42(), 3);
            savedLeftRoundWins = settings.GetValue(StringTable.GetCachedString35(), StringTable.GetCachedString43(), 0);
            savedRightRoundWins = settings.GetValue(StringTable.GetCachedString35(), StringTable.GetCachedString44(), 0);
            savedPlayerHealth = settings.GetValue(StringTable.GetCachedString35(), StringTable.GetCachedString45(), MaxRoundHealth);
            savedOpponentHealth = settings.GetValue(StringTable.GetCachedString35(), StringTable.GetCachedString46(), MaxRoundHealth);
            if (IsBlockedModel(savedOpponentModel))
            {
                savedOpponentModel = StringTable.GetCachedString0();
            }
            savedRound = Math.Max(1, savedRound);
            savedRoundCount = Math.Max(1, savedRoundCount);
            savedPlayerHealth = Math.Max(1, savedPlayerHealth);
            savedOpponentHealth = Math.Max(1, savedOpponentHealth);
        }
        catch (Exception ex)
        {
            Notification.Show(StringTable.GetCachedString47() + ex.Message, false);
        }
    }

    /// <summary>
    /// Loads the existing file, overwrites every career key with the in-memory values and saves.
    /// Errors are reported as notifications, not thrown.
    /// </summary>
    private void SaveCareer()
    {
        try
        {
            ScriptSettings settings = ScriptSettings.Load(StringTable.GetCachedString33());
            settings.SetValue(StringTable.GetCachedString35(), StringTable.GetCachedString36(), reputation);
            settings.SetValue(StringTable.GetCachedString35(), StringTable.GetCachedString37(), careerRunActive);
            settings.SetValue(StringTable.GetCachedString35(), StringTable.GetCachedString38(), careerCompleted);
            settings.SetValue(StringTable.GetCachedString35(), StringTable.GetCachedString39(), careerWins);
            settings.SetValue(StringTable.GetCachedString35(), StringTable.GetCachedString40(), savedOpponentModel);
            settings.SetValue(StringTable.GetCachedString35(), StringTable.GetCachedString41(), savedRound);
            settings.SetValue(StringTable.GetCachedString35(), StringTable.GetCachedString42(), savedRoundCount);
            settings.SetValue(StringTable.GetCachedString35(), StringTable.GetCachedString43(), savedLeftRoundWins);
            settings.SetValue(StringTable.GetCachedString35(), StringTable.GetCachedString44(), savedRightRoundWins);
            settings.SetValue(StringTable.GetCachedString35(), StringTable.GetCachedString45(), savedPlayerHealth);
            settings.SetValue(StringTable.GetCachedString35(), StringTable.GetCachedString46(), savedOpponentHealth);
            settings.Save();
        }
        catch (Exception ex)
        {
            Notification.Show(StringTable.GetCachedString48() + ex.Message, false);
        }
    }

    /// <summary>
    /// Runs only in career mode. It snapshots the running fight so ContinueCareer can resume it,
    /// storing pools as at least 1, so a pool saved at 0 resumes at 1.
    /// </summary>
    private void SaveCareerProgress()
    {
        if (!careerMode)
        {
            return;
        }
        careerRunActive = true;
        careerCompleted = false;
        savedOpponentModel = opponentModel;
        savedRound = Math.Max(1, currentRound);
        savedRoundCount = Math.Max(1, roundCount);
        savedLeftRoundWins = leftRoundWins;
        savedRightRoundWins = rightRoundWins;
        savedPlayerHealth = Math.Max(1, leftHealth);
        savedOpponentHealth = Math.Max(1, rightHealth);
        SaveCareer();
    }

    /// <summary>
    /// Called by EndFight when a career fight is lost or drawn. It ends the run and clears the
    /// snapshot but keeps reputation.
    /// </summary>
    private void ResetCareer()
    {
        careerRunActive = false;
        careerCompleted = false;
        careerWins = 0;
        savedOpponentModel = StringTable.GetCachedString0();
        savedRound = 1;
        savedRoundCount = roundCount;
        savedLeftRoundWins = 0;
        savedRightRoundWins = 0;
        savedPlayerHealth = MaxRoundHealth;
        savedOpponentHealth = MaxRoundHealth;
        SaveCareer();
        UpdateCareerItem();
    }

    private void RefreshMainMenu()
    {
        UpdateCareerItem();
    }

    /// <summary>
    /// Rejects null or blank names, names starting with one string-table prefix, and names
    /// containing any listed fragment. The checks run against the trimmed, lower-cased name.
    /// </summary>
    private bool IsBlockedModel(string modelName)
    {
        if (string.IsNullOrWhiteSpace(modelName))
        {
            return true;
        }
        string name = modelName.Trim().ToLowerInvariant();
        if (name.StartsWith(StringTable.GetCachedString49()))
        {
            return true;
        }
        string[] blockedParts = new string[]
        {
            StringTable.GetCachedString50(), StringTable.GetCachedString51(), StringTable.GetCachedString52(), StringTable.GetCachedString53(),
            StringTable.GetCachedString54(), StringTable.GetCachedString55(), StringTable.GetCachedString56(), StringTable.GetCachedString57(),
            StringTable.GetCachedString58(), StringTable.GetCachedString59(), StringTable.GetCachedString60(), StringTable.GetCachedString61(),
            StringTable.GetCachedString62(), StringTable.GetCachedString63(), StringTable.GetCachedString64(), StringTable.GetCachedString65(),
            StringTable.GetCachedString66(), StringTable.GetCachedString67(), StringTable.GetCachedString68(), StringTable.GetCachedString69(),
            StringTable.GetCachedString70(), StringTable.GetCachedString71(), StringTable.GetCachedString72(), StringTable.GetCachedString73(),
            StringTable.GetCachedString74(), StringTable.GetCachedString75(), StringTable.GetCachedString76(), StringTable.GetCachedString77(),
            StringTable.GetCachedString78(), StringTable.GetCachedString79(), StringTable.GetCachedString80()
        };
        foreach (string part in blockedParts)
        {
            if (name.Contains(part))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Writes the default list when the model file does not exist, then reads the entry back. It
    /// splits on commas, semicolons and line breaks, trims, drops blanks and blocked names, and
    /// removes duplicates ignoring case; "x, X;y" gives x and y if neither is blocked. If nothing
    /// is left, five built-in names are used.
    /// </summary>
    private void LoadPedList()
    {
        ScriptSettings settings = ScriptSettings.Load(StringTable.GetCachedString81());
        if (!File.Exists(StringTable.GetCachedString81()))
        {
            string defaults = StringTable.GetCachedString82();
            settings.SetValue(StringTable.GetCachedString83(), StringTable.GetCachedString84(), defaults);
            settings.Save();
        }
        string[] entries = settings.GetValue(StringTable.GetCachedString83(), StringTable.GetCachedString84(), StringTable.GetCachedString82())
            .Split(new char[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        pedModels = entries
            .Select(entry => entry.Trim())
            .Where(entry => !string.IsNullOrWhiteSpace(entry))
            .Where(model => !IsBlockedModel(model))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (pedModels.Length == 0)
        {
            pedModels = new string[] { StringTable.GetCachedString0(), StringTable.GetCachedString3(), StringTable.GetCachedString85(), StringTable.GetCachedString86(), StringTable.GetCachedString87() };
        }
        leftModel = pedModels[0];
        // The right fighter defaults to the second model, or to the first when only one exists.
        rightModel = pedModels[Math.Min(1, pedModels.Length - 1)];
        opponentModel = pedModels[0];
    }

    /// <summary>
    /// Clamped to the last title, although GetRank returns at most 4.
    /// </summary>
    private string GetRankTitle()
    {
        int rank = GetRank(reputation);
        return RankTitles[Math.Min(rank, RankTitles.Length - 1)];
    }

    /// <summary>
    /// Average height of the two corners of the selected ring. Falls back to ringCenter's height
    /// when either list has no entry for the ring.
    /// </summary>
    private float GetRingFloorZ()
    {
        if (ringIndex >= 0 && ringIndex < leftCorners.Count && ringIndex < rightCorners.Count)
        {
            return (leftCorners[ringIndex].Z + rightCorners[ringIndex].Z) * 0.5f;
        }
        return ringCenter.Z;
    }

    /// <summary>
    /// Maps a winner label to peds. In spectator fights the left and right labels pick the
    /// fighters; otherwise the player and opponent labels do. Any other label, such as the draw
    /// label, returns false, as does a missing ped.
    /// </summary>
    private bool TryGetWinnerAndLoser(string winnerName, out Ped winner, out Ped loser)
    {
        winner = null;
        loser = null;
        Ped player = Game.Player.Character;
        if (spectatorFight)
        {
            if (winnerName == StringTable.GetCachedString22())
            {
                winner = leftFighter;
                loser = rightFighter;
            }
            else if (winnerName == StringTable.GetCachedString23())
            {
                winner = rightFighter;
                loser = leftFighter;
            }
        }
        else if (winnerName == StringTable.GetCachedString88())
        {
            winner = player;
            loser = opponent;
        }
        else if (winnerName == StringTable.GetCachedString89())
        {
            winner = opponent;
            loser = player;
        }
        return winner != null && loser != null && winner.Exists() && loser.Exists();
    }

    /// <summary>
    /// A draw is only a locked wait: 5 s after a knockout, 2.5 s otherwise. Otherwise both peds are
    /// pacified and made invincible, and the screen fades out. They are set side by side at the
    /// ring centre facing 90 degrees, and the screen fades in. The winner celebrates while the
    /// loser ragdolls on a knockout or plays a defeat animation on points, all under a 10 s control
    /// lock.
    /// </summary>
    private void PlayOutro(string winnerName, bool knockout)
    {
        if (winnerName == StringTable.GetCachedString90())
        {
            WaitWithControlsLocked(knockout ? 5000 : 2500);
            return;
        }
        Ped winner;
        Ped loser;
        if (!TryGetWinnerAndLoser(winnerName, out winner, out loser))
        {
            WaitWithControlsLocked(2500);
            return;
        }
        Pacify(winner);
        Pacify(loser);
        winner.BlockPermanentEvents = true;
        loser.BlockPermanentEvents = true;
        winner.AlwaysKeepTask = true;
        loser.AlwaysKeepTask = true;
        Function.Call((Hash)SetEntityInvincible, winner.Handle, true);
        Function.Call((Hash)SetEntityInvincible, loser.Handle, true);
        // Each fade wait is capped at 2 s, so a fade that never reports completion cannot hold the
        // script.
        if (!Function.Call<bool>((Hash)IsScreenFadedOut))
        {
            Function.Call((Hash)DoScreenFadeOut, 700);
            int fadeTimeout = Game.GameTime + 2000;
            while (!Function.Call<bool>((Hash)IsScreenFadedOut) && Game.GameTime < fadeTimeout)
            {
                Wait(0);
            }
        }
        // Either ped can disappear during the fade wait; if so the outro stops before touching
        // them.
        if (!winner.Exists() || !loser.Exists())
        {
            return;
        }
        Function.Call((Hash)ClearPedTasksImmediately, winner.Handle);
        Function.Call((Hash)ClearPedTasksImmediately, loser.Handle);
        float floorZ = GetRingFloorZ();
        // On the ring floor height, the winner stands 0.35 m and the loser 0.55 m either side of
        // the centre along X.
        Vector3 winnerPosition = new Vector3(ringCenter.X - 0.35f, ringCenter.Y, floorZ);
        Vector3 loserPosition = new Vector3(ringCenter.X + 0.55f, ringCenter.Y, floorZ);
        winner.Position = winnerPosition;
        winner.Heading = 90f;
        loser.Position = loserPosition;
        loser.Heading = 90f;
        Function.Call((Hash)SetEntityVelocity, winner.Handle, 0f, 0f, 0f);
        Function.Call((Hash)SetEntityVelocity, loser.Handle, 0f, 0f, 0f);
        Wait(100);
        Function.Call((Hash)DoScreenFadeIn, 700);
        int fadeInTimeout = Game.GameTime + 2000;
        while (Function.Call<bool>((Hash)IsScreenFadedOut) && Game.GameTime < fadeInTimeout)
        {
            Wait(0);
        }
        if (!winner.Exists() || !loser.Exists())
        {
            return;
        }
        winBannerActive = true;
        winBannerStartTime = Game.GameTime;
        PlayVictoryAnimation(winner);
        if (knockout)
        {
            Function.Call((Hash)ClearPedTasksImmediately, loser.Handle);
            Function.Call((Hash)SetPedCanRagdoll, loser.Handle, true);
            // The loser ragdolls for 10000 ms, matching the 10 s locked wait that follows.
            Function.Call((Hash)SetPedToRagdoll, loser.Handle, 10000, 10000, 0, false, false, false);
        }
        else
        {
            PlayDefeatAnimation(loser);
        }
        WaitWithControlsLocked(10000);
        if (winner != null && winner.Exists())
        {
            Function.Call((Hash)SetEntityInvincible, winner.Handle, false);
        }
        if (loser != null && loser.Exists())
        {
            Function.Call((Hash)SetEntityInvincible, loser.Handle, false);
        }
    }

    /// <summary>
    /// Picks one of four animations at random and waits up to 4 s for its dictionary. Plays it for
    /// 10 s, or has the ped stand still for 10 s if the dictionary never loads.
    /// </summary>
    private void PlayVictoryAnimation(Ped ped)
    {
        if (ped == null || !ped.Exists())
        {
            return;
        }
        (string Dictionary, string Name)[] animations =
        {
            (StringTable.GetCachedString91(), StringTable.GetCachedString92()),
            (StringTable.GetCachedString93(), StringTable.GetCachedString94()),
            (StringTable.GetCachedString95(), StringTable.GetCachedString96()),
            (StringTable.GetCachedString97(), StringTable.GetCachedString98())
        };
        Random random = new Random();
        (string Dictionary, string Name) animation = animations[random.Next(animations.Length)];
        Function.Call((Hash)RequestAnimDict, animation.Dictionary);
        int timeout = Game.GameTime + 4000;
        while (!Function.Call<bool>((Hash)HasAnimDictLoaded, animation.Dictionary) && Game.GameTime < timeout)
        {
            Wait(0);
        }
        if (!ped.Exists())
        {
            return;
        }
        Function.Call((Hash)ClearPedTasksImmediately, ped.Handle);
        Wait(50);
        if (Function.Call<bool>((Hash)HasAnimDictLoaded, animation.Dictionary))
        {
            Function.Call((Hash)TaskPlayAnim, ped.Handle, animation.Dictionary, animation.Name, 8f, -8f, 10000, 1, 0f, false, false, false);
            return;
        }
        ped.Task.StandStill(10000);
    }

    /// <summary>
    /// Blocks for the given time. Every frame it keeps the player unarmed and disables attack, aim,
    /// jump, heavy and alternate melee, enter and both movement axes. Banners are drawn here
    /// because OnTick is itself suspended while this loop waits.
    /// </summary>
    private void WaitWithControlsLocked(int duration)
    {
        int endTime = Game.GameTime + duration;
        Ped player = Game.Player.Character;
        while (Game.GameTime < endTime)
        {
            if (player != null && player.Exists())
            {
                player.Weapons.Select(WeaponHash.Unarmed, true);
            }
            DisableControl(Control.Attack);
            DisableControl(Control.Aim);
            DisableControl(Control.Jump);
            DisableControl(Control.MeleeAttackAlternate);
            DisableControl(Control.MeleeAttackHeavy);
            DisableControl(Control.Enter);
            DisableControl(Control.MoveLeftRight);
            DisableControl(Control.MoveUpDown);
            DrawWinBanner();
            DrawKnockoutBanner();
            Wait(0);
        }
    }

    /// <summary>
    /// Checks thresholds from the highest down: 1499 gives 2 and 1500 gives 3.
    /// </summary>
    private int GetRank(int points)
    {
        if (points >= RankFourReputation)
        {
            return 4;
        }
        if (points >= RankThreeReputation)
        {
            return 3;
        }
        if (points >= RankTwoReputation)
        {
            return 2;
        }
        if (points >= RankOneReputation)
        {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Reacts only when the rank rises above the last one stored. It tries the big-message rank-up
    /// display and falls back to the script's own message if that throws.
    /// </summary>
    private void CheckRankUp()
    {
        int rank = GetRank(reputation);
        if (rank > currentRank)
        {
            currentRank = rank;
            string title = RankTitles[currentRank];
            try
            {
                NativeUI.BigMessageThread.MessageInstance.ShowRankupMessage(StringTable.GetCachedString99(), StringTable.GetCachedString100(), currentRank, 5000);
            }
            catch (Exception)
            {
                ShowMessage(StringTable.GetCachedString101() + title + StringTable.GetCachedString102(), 5000);
            }
            try
            {
                rankUpSound?.Play();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// AttachGloves removes existing gloves first, so repeated calls never stack pairs.
    /// </summary>
    private void ApplyGloveMode(Ped ped)
    {
        if (ped == null || !ped.Exists())
        {
            return;
        }
        if (glovesEnabled)
        {
            AttachGloves(ped);
            return;
        }
        RemoveGloves(ped);
    }

    // Services one queued preview per tick so list scrolling doesn't stall the game.
    private void ProcessPreviewQueue()
    {
        // Swaps are held during a fight; queued requests stay in the queue.
        if (fightActive)
        {
            return;
        }
        if (activePreview == null)
        {
            if (previewQueue.Count == 0)
            {
                return;
            }
            // Dequeuing resets the per-request state, so nothing from the previous swap carries
            // over.
            activePreview = previewQueue.Dequeue();
            previewStage = 0;
            previewStageStartTime = Game.GameTime;
            previewModel = default(Model);
            previewIncomingPed = null;
            previewOutgoingPed = null;
        }
        // Checked every tick, so closing the slot's menu cancels the swap at whatever stage it has
        // reached.
        if (!IsPreviewSlotVisible(activePreview.Slot))
        {
            CancelActivePreview();
            return;
        }
        switch (previewStage)
        {
            case 0:
            {
                // The name is tried first as a numeric hash, then as a PedHash enum name ignoring
                // case, then as a plain model name. A digit-only name is therefore always treated
                // as a hash.
                string modelName = activePreview.ModelName.Trim();
                if (IsBlockedModel(modelName))
                {
                    Notification.Show(StringTable.GetCachedString103() + modelName + StringTable.GetCachedString102(), false);
                    FinishActivePreview(false);
                    return;
                }
                try
                {
                    uint hash;
                    if (uint.TryParse(modelName, out hash))
                    {
                        // The cast keeps the hash's bits, so values above int.MaxValue become
                        // negative ints.
                        previewModel = new Model((int)hash);
                    }
                    else
                    {
                        PedHash pedHash;
                        if (Enum.TryParse(modelName, true, out pedHash))
                        {
                            previewModel = new Model(pedHash);
                        }
                        else
                        {
                            previewModel = new Model(modelName);
                        }
                    }
                    if (!previewModel.IsValid || !previewModel.IsPed)
                    {
                        Notification.Show(StringTable.GetCachedString104() + modelName + StringTable.GetCachedString102(), false);
                        FinishActivePreview(false);
                        break;
                    }
                    previewModel.Request();
                    previewSpawnPosition = new Vector3(activePreview.SpawnPoint.X, activePreview.SpawnPoint.Y, activePreview.SpawnPoint.Z);
                    previewCreatePosition = previewSpawnPosition + new Vector3(0f, 0f, 0.35f);
                    // Collision at the spawn point is requested here, one stage before the ped is
                    // created.
                    Function.Call((Hash)RequestCollisionAtCoord, previewSpawnPosition.X, previewSpawnPosition.Y, previewSpawnPosition.Z);
                    Function.Call((Hash)PrepareCollisionAtCoord, previewSpawnPosition.X, previewSpawnPosition.Y, previewSpawnPosition.Z);
                    previewStage = 1;
                    previewStageStartTime = Game.GameTime;
                }
                catch (Exception ex)
                {
                    Notification.Show(StringTable.GetCachedString105() + modelName + StringTable.GetCachedString106() + ex.Message + StringTable.GetCachedString107(), false);
                    FinishActivePreview(false);
                }
                break;
            }
            case 1:
                // The model has 5 s from the start of this stage to load, checked once per tick,
                // before the request is dropped with a notification.
                if (previewModel == default(Model))
                {
                    FinishActivePreview(false);
                    return;
                }
                if (!previewModel.IsLoaded)
                {
                    if (Game.GameTime - previewStageStartTime > 5000)
                    {
                        Notification.Show(StringTable.GetCachedString108() + activePreview.ModelName + StringTable.GetCachedString102(), false);
                        FinishActivePreview(false);
                    }
                    return;
                }
                previewStage = 2;
                previewStageStartTime = Game.GameTime;
                return;
            case 2:
                try
                {
                    // The current occupant of the slot is taken as the outgoing ped before the new
                    // one replaces it.
                    previewOutgoingPed = GetPreviewPed(activePreview.Slot);
                    previewIncomingPed = World.CreatePed(previewModel, previewCreatePosition, 0f);
                    if (previewIncomingPed == null || !previewIncomingPed.Exists())
                    {
                        Notification.Show(StringTable.GetCachedString109() + activePreview.ModelName + StringTable.GetCachedString102(), false);
                        FinishActivePreview(false);
                        break;
                    }
                    Function.Call((Hash)SetEntityAsMissionEntity, previewIncomingPed.Handle, true, true);
                    // Created fully transparent; stage 3 raises its alpha.
                    Function.Call((Hash)SetEntityAlpha, previewIncomingPed.Handle, 0, false);
                    Function.Call((Hash)SetEntityVisible, previewIncomingPed.Handle, true, false);
                    Function.Call((Hash)ClearPedTasksImmediately, previewIncomingPed.Handle);
                    Function.Call((Hash)SetEntityVelocity, previewIncomingPed.Handle, 0f, 0f, 0f);
                    // Moved from the raised create position down to the exact spawn point, without
                    // offset.
                    Function.Call((Hash)SetEntityCoordsNoOffset, previewIncomingPed.Handle, previewSpawnPosition.X, previewSpawnPosition.Y, previewSpawnPosition.Z, false, false, false);
                    previewIncomingPed.Heading = activePreview.SpawnPoint.W;
                    previewIncomingPed.IsInvincible = true;
                    previewIncomingPed.BlockPermanentEvents = true;
                    previewIncomingPed.AlwaysKeepTask = true;
                    previewIncomingPed.Armor = 0;
                    previewIncomingPed.Health = 200;
                    previewIncomingPed.Weapons.Select(WeaponHash.Unarmed, true);
                    // Ragdoll, collision, targeting and fleeing are turned off and the ped is
                    // frozen, so it stands still as a display model.
                    Function.Call((Hash)SetPedCanRagdoll, previewIncomingPed.Handle, false);
                    Function.Call((Hash)SetEntityCollision, previewIncomingPed.Handle, false, false);
                    Function.Call((Hash)SetEntityInvincible, previewIncomingPed.Handle, true);
                    Function.Call((Hash)SetBlockingOfNonTemporaryEvents, previewIncomingPed.Handle, true);
                    Function.Call((Hash)SetPedCanBeTargetted, previewIncomingPed.Handle, false);
                    Function.Call((Hash)SetPedFleeAttributes, previewIncomingPed.Handle, 0, false);
                    Function.Call((Hash)SetPedCombatAttributes, previewIncomingPed.Handle, 46, false);
                    Function.Call((Hash)FreezeEntityPosition, previewIncomingPed.Handle, true);
                    Function.Call((Hash)TaskStandStill, previewIncomingPed.Handle, -1);
                    ApplyGloveMode(previewIncomingPed);
                    // The slot points at the new ped from here on, so a later cancel keeps it.
                    SetPreviewPed(activePreview.Slot, previewIncomingPed);
                    if (activePreview.FocusCamera)
                    {
                        SnapPreviewCamera(previewIncomingPed);
                    }
                    previewStage = 3;
                    previewStageStartTime = Game.GameTime;
                }
                catch (Exception ex)
                {
                    Notification.Show(StringTable.GetCachedString110() + ex.Message + StringTable.GetCachedString102(), false);
                    FinishActivePreview(false);
                }
                break;
            case 3:
            {
                // Crossfade the new preview in and the old one out.
                float progress = (Game.GameTime - previewStageStartTime) / (float)PreviewCrossfadeMs;
                progress = Math.Max(0f, Math.Min(1f, progress));
                float eased = progress * progress * (3f - 2f * progress);
                int incomingAlpha = (int)(255f * eased);
                int outgoingAlpha = (int)(255f * (1f - eased));
                if (previewIncomingPed != null && previewIncomingPed.Exists())
                {
                    Function.Call((Hash)SetEntityAlpha, previewIncomingPed.Handle, incomingAlpha, false);
                }
                if (previewOutgoingPed != null && previewOutgoingPed.Exists())
                {
                    Function.Call((Hash)SetEntityAlpha, previewOutgoingPed.Handle, outgoingAlpha, false);
                }
                // At the end the incoming ped is made fully opaque, the outgoing one is torn down
                // the same way DeletePreviewPed does it, and the request is finished.
                if (progress >= 1f)
                {
                    if (previewIncomingPed != null && previewIncomingPed.Exists())
                    {
                        Function.Call((Hash)ResetEntityAlpha, previewIncomingPed.Handle);
                        Function.Call((Hash)SetEntityAlpha, previewIncomingPed.Handle, 255, false);
                    }
                    if (previewOutgoingPed != null && previewOutgoingPed.Exists())
                    {
                        RemoveGloves(previewOutgoingPed);
                        Function.Call((Hash)ClearPedTasksImmediately, previewOutgoingPed.Handle);
                        Function.Call((Hash)DetachEntity, previewOutgoingPed.Handle, true, true);
                        Function.Call((Hash)FreezeEntityPosition, previewOutgoingPed.Handle, false);
                        Function.Call((Hash)SetEntityCollision, previewOutgoingPed.Handle, true, true);
                        Function.Call((Hash)SetPedCanRagdoll, previewOutgoingPed.Handle, true);
                        Function.Call((Hash)SetEntityAsMissionEntity, previewOutgoingPed.Handle, true, true);
                        previewOutgoingPed.Delete();
                    }
                    FinishActivePreview(true);
                }
                break;
            }
        }
    }

    /// <summary>
    /// The incoming ped already holds the slot once it exists, so it is left in place, shown in
    /// full, and the outgoing ped that this request was to fade out is deleted.
    /// </summary>
    private void CancelActivePreview()
    {
        if (previewIncomingPed != null && previewIncomingPed.Exists())
        {
            Function.Call((Hash)ResetEntityAlpha, previewIncomingPed.Handle);
        }
        DeletePreviewPed(ref previewOutgoingPed);
        if (previewModel != default(Model))
        {
            previewModel.MarkAsNoLongerNeeded();
        }
        activePreview = null;
        previewStage = 0;
        previewStageStartTime = 0;
        previewModel = default(Model);
        previewIncomingPed = null;
        previewOutgoingPed = null;
    }

    /// <summary>
    /// Releases the requested model and clears all per-request state, so the next tick dequeues the
    /// next request. The peds themselves are left as they are.
    /// </summary>
    private void FinishActivePreview(bool success)
    {
        if (previewModel != default(Model))
        {
            previewModel.MarkAsNoLongerNeeded();
        }
        activePreview = null;
        previewStage = 0;
        previewStageStartTime = 0;
        previewModel = default(Model);
        previewIncomingPed = null;
        previewOutgoingPed = null;
    }

    /// <summary>
    /// Creates the camera once at the gameplay camera's pose. It then places it along the ped's
    /// facing, so the ped is seen from the front, and makes it the rendering camera.
    /// </summary>
    private void SnapPreviewCamera(Ped ped)
    {
        if (ped == null || !ped.Exists())
        {
            return;
        }
        if (previewCamera == null || !previewCamera.Exists())
        {
            previewCamera = World.CreateCamera(GameplayCamera.Position, GameplayCamera.Rotation, PreviewCameraFov);
        }
        Vector3 pedPosition = ped.Position;
        Vector3 forward = HeadingToDirection(ped.Heading);
        Vector3 cameraPosition = pedPosition + forward * PreviewCameraDistance + new Vector3(0f, 0f, PreviewCameraHeight);
        Vector3 lookAt = pedPosition + new Vector3(0f, 0f, PreviewLookAtHeight);
        World.RenderingCamera = previewCamera;
        previewCameraActive = true;
        previewCamera.Position = cameraPosition;
        previewCamera.PointAt(lookAt);
        previewCamera.FieldOfView = PreviewCameraFov;
    }

    /// <summary>
    /// Reads the global round count, then numbered ring sections from 1 up to the first missing
    /// one. A marker needs three comma-separated floats and a corner four (x, y, z, heading),
    /// parsed with invariant culture; malformed values are skipped. With no markers, or after an
    /// exception left none, one built-in ring is used.
    /// </summary>
    private void LoadRings()
    {
        try
        {
            string path = StringTable.GetCachedString111();
            ScriptSettings settings = ScriptSettings.Load(path);
            ringMarkers = new List<Vector3>();
            leftCorners = new List<Vector4>();
            rightCorners = new List<Vector4>();
            roundCount = Math.Max(1, settings.GetValue(StringTable.GetCachedString112(), StringTable.GetCachedString113(), 3));
            ringMarkers.Clear();
            leftCorners.Clear();
            rightCorners.Clear();
            int index = 1;
            while (true)
            {
                // Numbering must be contiguous: a gap ends the scan and later sections are
                // ignored.
                string section = string.Format(StringTable.GetCachedString114(), index);
                if (!settings.ContainsSection(section))
                {
                    break;
                }
                string markerText = settings.GetValue(section, StringTable.GetCachedString115(), StringTable.GetCachedString4());
                string leftText = settings.GetValue(section, StringTable.GetCachedString116(), StringTable.GetCachedString4());
                string rightText = settings.GetValue(section, StringTable.GetCachedString117(), StringTable.GetCachedString4());
                if (!string.IsNullOrWhiteSpace(markerText))
                {
                    string[] parts = markerText.Split(new char[] { ',' });
                    float x, y, z;
                    if (parts.Length == 3 && TryParseFloat(parts[0], out x) && TryParseFloat(parts[1], out y) && TryParseFloat(parts[2], out z))
                    {
                        ringMarkers.Add(new Vector3(x, y, z));
                    }
                }
                if (!string.IsNullOrWhiteSpace(leftText))
                {
                    string[] parts = leftText.Split(new char[] { ',' });
                    float x, y, z, heading;
                    if (parts.Length == 4 && TryParseFloat(parts[0], out x) && TryParseFloat(parts[1], out y) && TryParseFloat(parts[2], out z) && TryParseFloat(parts[3], out heading))
                    {
                        leftCorners.Add(new Vector4(x, y, z, heading));
                    }
                }
                if (!string.IsNullOrWhiteSpace(rightText))
                {
                    string[] parts = rightText.Split(new char[] { ',' });
                    float x, y, z, heading;
                    if (parts.Length == 4 && TryParseFloat(parts[0], out x) && TryParseFloat(parts[1], out y) && TryParseFloat(parts[2], out z) && TryParseFloat(parts[3], out heading))
                    {
                        rightCorners.Add(new Vector4(x, y, z, heading));
                    }
                }
                index++;
            }
            if (ringMarkers.Count == 0)
            {
                ringMarkers.Add(new Vector3(-1276.907f, -1537.861f, 3.1437f));
                leftCorners.Add(new Vector4(-1276.445f, -1527.906f, 5.1541f, 209.7522f));
                rightCorners.Add(new Vector4(-1272.9108f, -1533.9976f, 5.1541f, 26.2116f));
            }
            // Keeps ringIndex in range if the rings are reloaded with fewer entries.
            if (ringIndex >= ringMarkers.Count)
            {
                ringIndex = 0;
            }
        }
        catch (Exception ex)
        {
            Notification.Show(StringTable.GetCachedString118() + ex.Message, false);
            if (ringMarkers == null || ringMarkers.Count == 0)
            {
                ringMarkers = new List<Vector3>() { new Vector3(-1276.907f, -1537.861f, 3.1437f) };
                leftCorners = new List<Vector4>() { new Vector4(-1276.445f, -1527.906f, 5.1541f, 209.7522f) };
                rightCorners = new List<Vector4>() { new Vector4(-1272.9108f, -1533.9976f, 5.1541f, 26.2116f) };
                ringIndex = 0;
            }
        }
    }

    /// <summary>
    /// Raises MaxRoundHealth by a percentage and rounds: 10 gives 550, 100 gives 1000, 250 gives
    /// 1750.
    /// </summary>
    private int ScaledHealth(int bonusPercent)
    {
        return (int)Math.Round(MaxRoundHealth * (1f + bonusPercent / 100f));
    }

    /// <summary>
    /// Invariant culture, so a dot is the decimal separator whatever the system locale. Surrounding
    /// spaces are trimmed.
    /// </summary>
    private bool TryParseFloat(string text, out float value)
    {
        return float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Acts on the change between last tick's and this tick's visibility. Opening the fight menu
    /// queues the opponent preview in the right corner; opening the spectate menu queues both
    /// fighters. Closing a menu deletes its previews, and the camera stays while the other menu is
    /// still open. Nothing changes during a fight.
    /// </summary>
    private void UpdateMenuPreviews()
    {
        bool fightMenuOpen = fightMenu != null && fightMenu.Visible;
        bool spectateMenuOpen = spectateMenu != null && spectateMenu.Visible;
        bool mainMenuOpen = mainMenu != null && mainMenu.Visible;
        if (fightMenuOpen && !fightMenuWasOpen && !fightActive)
        {
            DeleteFighterPreviews();
            QueuePreview(0, opponentModel, RightCorner, true);
        }
        if (!fightMenuOpen && fightMenuWasOpen && !fightActive)
        {
            DeleteOpponentPreview();
            if (!spectateMenuOpen)
            {
                DestroyPreviewCamera();
            }
        }
        if (spectateMenuOpen && !spectateMenuWasOpen && !fightActive)
        {
            DeleteOpponentPreview();
            // The left preview does not move the camera; the right one, queued after it, does.
            QueuePreview(1, leftModel, LeftCorner, false);
            QueuePreview(2, rightModel, RightCorner, true);
        }
        if (!spectateMenuOpen && spectateMenuWasOpen && !fightActive)
        {
            DeleteFighterPreviews();
            if (!fightMenuOpen)
            {
                DestroyPreviewCamera();
            }
        }
        // Closing every menu removes all previews and the camera.
        if (!mainMenuOpen && mainMenuWasOpen && !fightMenuOpen && !spectateMenuOpen && !fightActive)
        {
            ClearAllPreviews();
        }
        // Stored after all checks, so each transition is acted on exactly once.
        fightMenuWasOpen = fightMenuOpen;
        spectateMenuWasOpen = spectateMenuOpen;
        mainMenuWasOpen = mainMenuOpen;
    }

    private Ped GetPreviewPed(int slot)
    {
        switch (slot)
        {
            case 0:
                return opponentPreviewPed;
            case 1:
                return leftPreviewPed;
            case 2:
                return rightPreviewPed;
            default:
                return null;
        }
    }

    /// <summary>
    /// Unknown slots are ignored.
    /// </summary>
    private void SetPreviewPed(int slot, Ped ped)
    {
        switch (slot)
        {
            case 0:
                opponentPreviewPed = ped;
                return;
            case 1:
                leftPreviewPed = ped;
                return;
            case 2:
                rightPreviewPed = ped;
                return;
        }
    }

    /// <summary>
    /// Slot 0 belongs to the fight menu and slots 1 and 2 to the spectate menu. Every slot counts
    /// as hidden during a fight, and an unknown slot is never visible.
    /// </summary>
    private bool IsPreviewSlotVisible(int slot)
    {
        if (slot == 0)
        {
            return fightMenu != null && fightMenu.Visible && !fightActive;
        }
        return (slot == 1 || slot == 2) && (spectateMenu != null && spectateMenu.Visible && !fightActive);
    }

    // Replaces any queued preview for the same slot with the new request.
    private void QueuePreview(int slot, string modelName, Vector4 spawnPoint, bool focusCamera)
    {
        if (string.IsNullOrWhiteSpace(modelName))
        {
            return;
        }
        // Increments for every accepted request, including ones later replaced.
        previewRequestCounter++;

        // A swap already running for this slot is cancelled; any incoming ped it created keeps the
        // slot.
        if (activePreview != null && activePreview.Slot == slot)
        {
            CancelActivePreview();
        }

        // Rebuilds the queue without this slot's pending request, keeping the other requests in
        // order, then appends the new one last.
        List<PreviewSwapRequest> otherRequests = previewQueue.Where(request => request.Slot != slot).ToList();
        previewQueue.Clear();
        foreach (PreviewSwapRequest request in otherRequests)
        {
            previewQueue.Enqueue(request);
        }

        previewQueue.Enqueue(new PreviewSwapRequest
        {
            Slot = slot,
            ModelName = modelName.Trim(),
            SpawnPoint = spawnPoint,
            FocusCamera = focusCamera,
            RequestId = previewRequestCounter
        });
    }

    /// <summary>
    /// Each tick draws every ring marker and finds the nearest one, and offers the menu within 1.5
    /// m when idle. It then refreshes the money display, runs the fight, saves career progress
    /// every 5 s, and draws the message and banners. Last it advances one preview step, processes
    /// the menus and checks for menu transitions.
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        Ped player = Game.Player.Character;
        Vector3 nearestMarker = Vector3.Zero;
        float nearestDistance = float.MaxValue;
        foreach (Vector3 marker in ringMarkers)
        {
            World.DrawMarker(MarkerType.VerticalCylinder, marker, Vector3.Zero, Vector3.Zero, new Vector3(0.75f, 0.75f, 0.5f), Color.Teal, false, false, false, null, null, false);
            float distance = player.Position.DistanceTo(marker);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearestMarker = marker;
            }
        }
        bool anyMenuOpen = mainMenu.Visible || spectateMenu.Visible || fightMenu.Visible;
        // The prompt appears only when no fight is running, no menu is open, and the player is
        // within 1.5 m of the nearest marker.
        if (!fightActive && !anyMenuOpen && nearestDistance < 1.5f)
        {
            Screen.ShowHelpTextThisFrame(StringTable.GetCachedString119());
            if (Game.IsControlJustPressed(Control.Context))
            {
                // The nearest marker picks the ring. Its corners then drive every spawn, walk and
                // outro until another ring is opened.
                ringIndex = ringMarkers.IndexOf(nearestMarker);
                ringCenter = GetRingCenter();
                ClearAllPreviews();
                RefreshMainMenu();
                mainMenu.Visible = true;
            }
        }
        if (mainMenu.Visible || spectateMenu.Visible)
        {
            moneyItem.Title = string.Format(StringTable.GetCachedString120(), Game.Player.Money);
        }
        if (fightActive)
        {
            UpdateFight();
        }
        // Periodic save while a career fight runs, on top of the saves at round changes and fight
        // end.
        if (fightActive && careerMode && Game.GameTime >= nextCareerSaveTime)
        {
            SaveCareerProgress();
            nextCareerSaveTime = Game.GameTime + 5000;
        }
        if (messageVisible)
        {
            if (Game.GameTime < messageEndTime)
            {
                DrawBanner(messageText, 0.5, 0.18, 0.6, Color.White, true);
            }
            else
            {
                messageVisible = false;
            }
        }
        DrawWinBanner();
        DrawKnockoutBanner();
        ProcessPreviewQueue();
        // Menus are processed before UpdateMenuPreviews, so visibility changed by menu input this
        // tick is seen in the same tick.
        menuPool.Process();
        UpdateMenuPreviews();
    }

    /// <summary>
    /// No keys are handled; the menu opens through the context control in OnTick.
    /// </summary>
    private void OnKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
    {
    }

    /// <summary>
    /// The bar grows rightward from x. It draws a dark strip, the full background, then the fill
    /// and two translucent shading bands, each rect centred half its width from x. Fill is clamped
    /// to 0 to 1, and fill rects are skipped when the filled width is 0.001 or less.
    /// </summary>
    private void DrawHealthBarLeft(float x, float y, float width, float height, float fill, Color fillColor, Color backColor)
    {
        fill = Math.Max(0f, Math.Min(1f, fill));
        float fillWidth = width * fill;
        Function.Call((Hash)DrawRect, x + width * 0.5f, y + height * 0.18f, width, height * 0.28f, 0, 0, 0, 90);
        Function.Call((Hash)DrawRect, x + width * 0.5f, y, width, height, backColor.R, backColor.G, backColor.B, 255);
        if (fillWidth > 0.001f)
        {
            Function.Call((Hash)DrawRect, x + fillWidth * 0.5f, y, fillWidth, height, fillColor.R, fillColor.G, fillColor.B, 235);
            Function.Call((Hash)DrawRect, x + fillWidth * 0.5f, y - height * 0.2f, fillWidth, height * 0.38f, 255, 255, 255, 38);
            Function.Call((Hash)DrawRect, x + fillWidth * 0.5f, y + height * 0.22f, fillWidth, height * 0.4f, 0, 0, 0, 35);
        }
    }

    /// <summary>
    /// Mirror of DrawHealthBarLeft: x is the right edge and the fill grows leftward, so both bars
    /// shrink toward the screen edges.
    /// </summary>
    private void DrawHealthBarRight(float x, float y, float width, float height, float fill, Color fillColor, Color backColor)
    {
        fill = Math.Max(0f, Math.Min(1f, fill));
        float fillWidth = width * fill;
        Function.Call((Hash)DrawRect, x - width * 0.5f, y + height * 0.18f, width, height * 0.28f, 0, 0, 0, 90);
        Function.Call((Hash)DrawRect, x - width * 0.5f, y, width, height, backColor.R, backColor.G, backColor.B, 255);
        if (fillWidth > 0.001f)
        {
            Function.Call((Hash)DrawRect, x - fillWidth * 0.5f, y, fillWidth, height, fillColor.R, fillColor.G, fillColor.B, 235);
            Function.Call((Hash)DrawRect, x - fillWidth * 0.5f, y - height * 0.2f, fillWidth, height * 0.38f, 255, 255, 255, 38);
            Function.Call((Hash)DrawRect, x - fillWidth * 0.5f, y + height * 0.22f, fillWidth, height * 0.4f, 0, 0, 0, 35);
        }
    }

    /// <summary>
    /// Runs every tick of a fight. It keeps the player unarmed, moves damage into the round pools
    /// and draws the HUD, then either counts down a rest period or checks intro end, knockout and
    /// round end. Knockout is checked before the round-end test, so a side emptied on the last
    /// second loses by knockout rather than on points.
    /// </summary>
    private void UpdateFight()
    {
        Ped player = Game.Player.Character;
        if (player.Weapons.Current.Hash != WeaponHash.Unarmed)
        {
            player.Weapons.Select(WeaponHash.Unarmed, true);
        }
        // While fighting, the player loses heavy and alternate melee and jump.
        if (!spectatorFight && !restPeriod && !introActive)
        {
            DisableControl(Control.MeleeAttackAlternate);
            DisableControl(Control.MeleeAttackHeavy);
            DisableControl(Control.Jump);
        }
        // left and right stand for the two sides, so one code path serves both fight types.
        Ped left = spectatorFight ? leftFighter : player;
        Ped right = spectatorFight ? rightFighter : opponent;
        float damageScale = spectatorFight ? SpectatorDamageScale : PlayerDamageScale;

        // Game damage is converted into round health; the ped itself stays at full health.
        if (left != null && left.Exists() && left.IsAlive)
        {
            // Health above 200 counts as no loss. A hit leaving 180 loses 20, which costs round(20
            // × 0.35) = 7 round health in a player fight and 6 in a spectator fight.
            int health = Math.Min(200, left.Health);
            int lost = 200 - health;
            if (lost > 0)
            {
                int damage = Math.Max(1, (int)Math.Round(lost * damageScale));
                leftHealth = Math.Max(0, leftHealth - damage);
                // Game health goes back to 200 after each loss, so the next tick measures only new
                // damage.
                left.Health = 200;
            }
            if (leftHealth <= 0)
            {
                leftHealth = 0;
                // Setting the ped's health to 0 only once the round pool is empty kills the ped,
                // and CheckKnockout reads that death as the knockout. The player is not killed:
                // CheckKnockout reads the empty round pool instead.
                if (left != player)
                {
                    left.Health = 0;
                }
            }
        }
        // The right side is never the player, so its ped is always killed when its pool empties.
        if (right != null && right.Exists() && right.IsAlive)
        {
            int health = Math.Min(200, right.Health);
            int lost = 200 - health;
            if (lost > 0)
            {
                int damage = Math.Max(1, (int)Math.Round(lost * damageScale));
                rightHealth = Math.Max(0, rightHealth - damage);
                right.Health = 200;
            }
            if (rightHealth <= 0)
            {
                rightHealth = 0;
                right.Health = 0;
            }
        }
        int leftValue = Math.Max(0, leftHealth);
        int rightValue = Math.Max(0, rightHealth);
        // These maxima only scale the bars. The player's pool is out of 500, and the opponent's
        // max depends on career rank or the chosen bonus.
        int leftMax = spectatorFight ? ScaledHealth(leftHealthBonus) : MaxRoundHealth;
        int rightMax = spectatorFight ? ScaledHealth(rightHealthBonus) : ScaledHealth(careerMode ? CareerOpponentBonus() : opponentHealthBonus);
        float leftFill = Math.Max(0f, Math.Min(1f, (float)leftValue / leftMax));
        float rightFill = Math.Max(0f, Math.Min(1f, (float)rightValue / rightMax));
        float barY = 0.085f;
        float barHeight = 0.0245f;
        float barWidth = 0.34f;
        float leftX = 0.08f;
        float rightX = 0.92f;
        DrawHealthBarLeft(leftX, barY, barWidth, barHeight, leftFill, Color.FromArgb(245, 210, 60, 60), Color.FromArgb(160, 25, 25, 25));
        DrawHealthBarRight(rightX, barY, barWidth, barHeight, rightFill, Color.FromArgb(245, 60, 90, 230), Color.FromArgb(160, 25, 25, 25));
        float labelY = barY - 0.05f;
        DrawLabel(spectatorFight ? StringTable.GetCachedString22() : StringTable.GetCachedString88(), leftX - 0.00005f, labelY, 0.45f, Color.White, false);
        if (!careerMode)
        {
            DrawLabel(string.Format(StringTable.GetCachedString121(), leftRoundWins), leftX + barWidth - 0.065f, labelY, 0.45f, Color.White, false);
            DrawLabel(string.Format(StringTable.GetCachedString121(), rightRoundWins), rightX - barWidth + 0.001f, labelY, 0.45f, Color.White, false);
        }
        DrawLabel(spectatorFight ? StringTable.GetCachedString23() : StringTable.GetCachedString89(), rightX - 0.072f, labelY, 0.45f, Color.White, false);
        // Integer division floors, so the display reads 0 during the last second. Checks on
        // secondsLeft <= 0 therefore fire up to a second before roundEndTime.
        int secondsLeft = Math.Max(0, (roundEndTime - Game.GameTime) / 1000);
        if (restPeriod)
        {
            int nextRound = currentRound + 1;
            // Label for the upcoming round: a separate string once nextRound passes roundCount, a
            // final-round string when it equals it, and a numbered one otherwise.
            string roundLabel = nextRound > roundCount ? StringTable.GetCachedString4() : (nextRound == roundCount ? StringTable.GetCachedString123() : string.Format(StringTable.GetCachedString122(), nextRound));
            DrawBanner(string.Format(StringTable.GetCachedString124(), secondsLeft, roundLabel), 0.51, 0.10, 0.72, Color.Yellow, true);
        }
        else
        {
            string roundTitle = (currentRound == roundCount) ? StringTable.GetCachedString126() : string.Format(StringTable.GetCachedString125(), currentRound);
            DrawBanner(roundTitle, 0.50, 0.04, 0.70, Color.White, true);
        }
        if (!restPeriod)
        {
            DrawBanner(string.Format(StringTable.GetCachedString127(), secondsLeft), 0.50, 0.08, 1.0, Color.Lime, true);
        }
        if (introActive)
        {
            DisableControl(Control.Jump);
            DisableControl(Control.Attack);
            DisableControl(Control.MeleeAttackAlternate);
            DisableControl(Control.MeleeAttackHeavy);
        }
        // When the rest countdown ends, knockout is checked first. Then the next round starts with
        // fresh round-start health, a save and the walk-in intro, or goes to a decision after the
        // last round.
        if (restPeriod)
        {
            if (secondsLeft <= 0)
            {
                if (CheckKnockout())
                {
                    return;
                }
                restPeriod = false;
                currentRound++;
                if (currentRound > roundCount)
                {
                    EndByDecision();
                    return;
                }
                roundEndTime = Game.GameTime + roundDuration * 1000;
                leftRoundStartHealth = leftHealth;
                rightRoundStartHealth = rightHealth;
                SaveCareerProgress();
                ShowMessage(currentRound == roundCount ? StringTable.GetCachedString129() : string.Format(StringTable.GetCachedString128(), currentRound), 2000);
                StartIntro();
            }
            return;
        }
        // Checked each tick; BeginFighting runs once because it clears introActive.
        if (introActive && Game.GameTime >= introEndTime)
        {
            BeginFighting();
        }
        if (CheckKnockout())
        {
            return;
        }
        // A round ends when the timer runs out. In spectator fights it also ends early once either
        // fighter falls to 80 or below in it, so the AI fight does not drag on. The round goes to
        // the side that lost less health since the round began, and an equal loss gives no one the
        // round.
        if ((spectatorFight && ((leftValue <= StandingHealthThreshold && leftValue < leftRoundStartHealth) || (rightValue <= StandingHealthThreshold && rightValue < rightRoundStartHealth))) || secondsLeft <= 0)
        {
            // Left going 550 to 470 loses 80 and right going 550 to 500 loses 50. The right lost
            // less, so rightRoundWins increases.
            int leftLost = leftRoundStartHealth - leftValue;
            int rightLost = rightRoundStartHealth - rightValue;
            if (rightLost > leftLost)
            {
                leftRoundWins++;
            }
            else if (leftLost > rightLost)
            {
                rightRoundWins++;
            }
            // After the last round the decision comes at once, with no rest period.
            if (currentRound >= roundCount)
            {
                EndByDecision();
                return;
            }
            StartRestPeriod();
        }
    }

    /// <summary>
    /// Checks knockout first, then pacifies both fighters and turns off collision between them. It
    /// walks them to their corners one after the other, since WalkToCorner blocks, and restores up
    /// to 60 round health without passing the side's maximum: 470 of 550 becomes 530.
    /// </summary>
    private void StartRestPeriod()
    {
        if (CheckKnockout())
        {
            return;
        }
        restPeriod = true;
        introActive = false;
        roundEndTime = Game.GameTime + restDuration * 1000;
        Ped player = Game.Player.Character;
        if (spectatorFight)
        {
            Pacify(leftFighter);
            Pacify(rightFighter);
            SetNoCollision(leftFighter, rightFighter, true);
        }
        else
        {
            Pacify(player);
            Pacify(opponent);
            SetNoCollision(player, opponent, true);
        }
        int leftBefore = leftHealth;
        int rightBefore = rightHealth;
        if (spectatorFight)
        {
            WalkToCorner(leftFighter, LeftCorner);
            WalkToCorner(rightFighter, RightCorner);
        }
        else
        {
            // In a player fight the screen is faded out during the blocking corner walks and faded
            // in afterwards.
            Function.Call((Hash)DoScreenFadeOut, 800);
            Wait(850);
            WalkToCorner(Game.Player.Character, LeftCorner);
            WalkToCorner(opponent, RightCorner);
            Function.Call((Hash)DoScreenFadeIn, 800);
        }
        int leftMax = spectatorFight ? ScaledHealth(leftHealthBonus) : MaxRoundHealth;
        int rightMax = spectatorFight ? ScaledHealth(rightHealthBonus) : ScaledHealth(careerMode ? CareerOpponentBonus() : opponentHealthBonus);

        // Fighters recover a little between rounds.
        if (spectatorFight)
        {
            if (leftFighter != null && leftFighter.Exists() && leftFighter.IsAlive)
            {
                // Clamped between 40 and the side's maximum, after adding 60 to the health held
                // before the walks.
                leftHealth = Math.Max(40, Math.Min(leftMax, leftBefore + 60));
            }
            if (rightFighter != null && rightFighter.Exists() && rightFighter.IsAlive)
            {
                rightHealth = Math.Max(40, Math.Min(rightMax, rightBefore + 60));
            }
        }
        else
        {
            if (player.Exists() && player.IsAlive)
            {
                leftHealth = Math.Max(40, Math.Min(leftMax, leftBefore + 60));
            }
            if (opponent != null && opponent.Exists() && opponent.IsAlive)
            {
                rightHealth = Math.Max(40, Math.Min(rightMax, rightBefore + 60));
            }
        }
        ShowMessage(string.Format(StringTable.GetCachedString130(), currentRound), 1600);
        // Saved after recovery, so a resumed career fight keeps the healed pools.
        SaveCareerProgress();
    }

    /// <summary>
    /// Clears tasks and sends both sides of the current fight walking straight at the ring centre
    /// at speed 1.2. introEndTime gives them 2200 ms before BeginFighting.
    /// </summary>
    private void StartIntro()
    {
        introActive = true;
        introEndTime = Game.GameTime + 2200;
        Ped player = Game.Player.Character;
        if (spectatorFight)
        {
            if (leftFighter != null && leftFighter.Exists())
            {
                Function.Call((Hash)ClearPedTasksImmediately, leftFighter.Handle);
                leftFighter.BlockPermanentEvents = true;
                leftFighter.AlwaysKeepTask = true;
                Function.Call((Hash)TaskGoStraightToCoord, leftFighter.Handle, ringCenter.X, ringCenter.Y, ringCenter.Z, 1.2f, -1, 0f, 0.1f);
            }
            if (rightFighter != null && rightFighter.Exists())
            {
                Function.Call((Hash)ClearPedTasksImmediately, rightFighter.Handle);
                rightFighter.BlockPermanentEvents = true;
                rightFighter.AlwaysKeepTask = true;
                Function.Call((Hash)TaskGoStraightToCoord, rightFighter.Handle, ringCenter.X, ringCenter.Y, ringCenter.Z, 1.2f, -1, 0f, 0.1f);
            }
        }
        else
        {
            if (player.Exists())
            {
                Function.Call((Hash)ClearPedTasksImmediately, player.Handle);
                player.BlockPermanentEvents = true;
                player.AlwaysKeepTask = true;
                Function.Call((Hash)TaskGoStraightToCoord, player.Handle, ringCenter.X, ringCenter.Y, ringCenter.Z, 1.2f, -1, 0f, 0.1f);
            }
            if (opponent != null && opponent.Exists())
            {
                Function.Call((Hash)ClearPedTasksImmediately, opponent.Handle);
                opponent.BlockPermanentEvents = true;
                opponent.AlwaysKeepTask = true;
                Function.Call((Hash)TaskGoStraightToCoord, opponent.Handle, ringCenter.X, ringCenter.Y, ringCenter.Z, 1.2f, -1, 0f, 0.1f);
            }
        }
    }

    /// <summary>
    /// Ends the intro. Spectator fighters are prepared and set to fight each other. In a player
    /// fight the player's tasks are cleared and events unblocked so the player has control again,
    /// and only the opponent gets a fight task. Collision between the pair is restored in both
    /// cases.
    /// </summary>
    private void BeginFighting()
    {
        introActive = false;
        Ped player = Game.Player.Character;
        if (spectatorFight)
        {
            if (leftFighter != null && leftFighter.Exists())
            {
                PrepareForCombat(leftFighter);
            }
            if (rightFighter != null && rightFighter.Exists())
            {
                PrepareForCombat(rightFighter);
            }
            SetNoCollision(leftFighter, rightFighter, false);
            if (leftFighter != null && leftFighter.Exists() && rightFighter != null && rightFighter.Exists())
            {
                leftFighter.Task.FightAgainst(rightFighter);
                rightFighter.Task.FightAgainst(leftFighter);
            }
        }
        else
        {
            if (player.Exists())
            {
                Function.Call((Hash)ClearPedTasksImmediately, player.Handle);
                player.Task.ClearAllImmediately();
                player.BlockPermanentEvents = false;
                player.AlwaysKeepTask = false;
                PrepareForCombat(player);
            }
            if (opponent != null && opponent.Exists())
            {
                Function.Call((Hash)ClearPedTasksImmediately, opponent.Handle);
                opponent.Task.ClearAllImmediately();
                opponent.BlockPermanentEvents = false;
                opponent.AlwaysKeepTask = false;
                PrepareForCombat(opponent);
            }
            SetNoCollision(player, opponent, false);
            if (opponent != null && opponent.Exists() && player.Exists())
            {
                opponent.Task.FightAgainst(player);
            }
        }
    }

    /// <summary>
    /// Blocks until the ped is within 0.35 m of the corner, dies, or 10 s pass, polling every 100
    /// ms. It then turns the ped to the corner heading and plays one of five looping animations for
    /// the rest length, or has it stand still if the dictionary does not load within 4 s.
    /// </summary>
    private void WalkToCorner(Ped ped, Vector4 corner)
    {
        if (ped == null || !ped.Exists())
        {
            return;
        }
        Pacify(ped);
        ped.AlwaysKeepTask = true;
        Vector3 target = new Vector3(corner.X, corner.Y, corner.Z);
        Function.Call((Hash)TaskGoStraightToCoord, ped.Handle, target.X, target.Y, target.Z, 1f, -1, corner.W, 0f);
        int timeout = Game.GameTime + 10000;
        while (ped.Exists() && ped.IsAlive && Game.GameTime < timeout)
        {
            if (ped.Position.DistanceTo(target) < 0.35f)
            {
                break;
            }
            Wait(100);
        }
        ped.Task.ClearAllImmediately();
        ped.Heading = corner.W;
        (string Dictionary, string Name)[] animations =
        {
            (StringTable.GetCachedString93(), StringTable.GetCachedString131()),
            (StringTable.GetCachedString132(), StringTable.GetCachedString131()),
            (StringTable.GetCachedString133(), StringTable.GetCachedString131()),
            (StringTable.GetCachedString134(), StringTable.GetCachedString98()),
            (StringTable.GetCachedString135(), StringTable.GetCachedString131())
        };
        Random random = new Random();
        (string Dictionary, string Name) animation = animations[random.Next(animations.Length)];
        Function.Call((Hash)RequestAnimDict, animation.Dictionary);
        int animTimeout = Game.GameTime + 4000;
        while (!Function.Call<bool>((Hash)HasAnimDictLoaded, animation.Dictionary) && Game.GameTime < animTimeout)
        {
            Wait(0);
        }
        if (Function.Call<bool>((Hash)HasAnimDictLoaded, animation.Dictionary))
        {
            // Runs for restDuration seconds, 35000 ms by default, covering the rest period.
            ped.Task.PlayAnimation(animation.Dictionary, animation.Name, 2f, -2f, restDuration * 1000, AnimationFlags.Loop, 0f);
            return;
        }
        ped.Task.StandStill(restDuration * 1000);
    }

    /// <summary>
    /// Midpoint of the two corners, height included; corner x values of -1276.445 and -1272.911
    /// give -1274.678. A fixed point is returned when the ring has no corner entries.
    /// </summary>
    private Vector3 GetRingCenter()
    {
        if (leftCorners.Count == 0 || rightCorners.Count == 0 || ringIndex >= leftCorners.Count || ringIndex >= rightCorners.Count)
        {
            return new Vector3(-1274.907f, -1530.861f, 5.1541f);
        }

        Vector4 left = LeftCorner;
        Vector4 right = RightCorner;
        return new Vector3((left.X + right.X) * 0.5f, (left.Y + right.Y) * 0.5f, (left.Z + right.Z) * 0.5f);
    }

    /// <summary>
    /// Clears every task kind, blocks non-temporary events, makes the ped untargetable, sets combat
    /// attribute 46 and the flee attributes off, and leaves it standing still with no time limit.
    /// PrepareForCombat reverses the event blocking and targeting.
    /// </summary>
    private void Pacify(Ped ped)
    {
        if (ped == null || !ped.Exists())
        {
            return;
        }
        Function.Call((Hash)ClearPedTasksImmediately, ped.Handle);
        Function.Call((Hash)ClearPedSecondaryTask, ped.Handle);
        Function.Call((Hash)ClearPedTasks, ped.Handle);
        Function.Call((Hash)SetBlockingOfNonTemporaryEvents, ped.Handle, true);
        Function.Call((Hash)SetPedCanBeTargetted, ped.Handle, false);
        Function.Call((Hash)SetPedCombatAttributes, ped.Handle, 46, false);
        Function.Call((Hash)SetPedFleeAttributes, ped.Handle, 0, false);
        ped.Task.StandStill(-1);
    }

    /// <summary>
    /// Unblocks events, allows targeting and forces the ped unarmed. Sets combat movement 3 and
    /// range 0, clears the flee attributes and turns combat attributes 5 and 46 on.
    /// </summary>
    private void PrepareForCombat(Ped ped)
    {
        if (ped == null || !ped.Exists())
        {
            return;
        }
        Function.Call((Hash)SetBlockingOfNonTemporaryEvents, ped.Handle, false);
        Function.Call((Hash)SetPedCanBeTargetted, ped.Handle, true);
        Function.Call((Hash)SetPedCombatMovement, ped.Handle, 3);
        Function.Call((Hash)SetPedCombatRange, ped.Handle, 0);
        ped.Weapons.Select(WeaponHash.Unarmed, true);
        Function.Call((Hash)SetPedFleeAttributes, ped.Handle, 0, false);
        Function.Call((Hash)SetPedCombatAttributes, ped.Handle, 5, true);
        Function.Call((Hash)SetPedCombatAttributes, ped.Handle, 46, true);
    }

    /// <summary>
    /// Applied in both directions; a missing ped makes it a no-op.
    /// </summary>
    private void SetNoCollision(Ped first, Ped second, bool noCollision)
    {
        if (first == null || second == null || !first.Exists() || !second.Exists())
        {
            return;
        }
        Function.Call((Hash)SetEntityNoCollisionEntity, first.Handle, second.Handle, noCollision);
        Function.Call((Hash)SetEntityNoCollisionEntity, second.Handle, first.Handle, noCollision);
    }

    /// <summary>
    /// Says whether the fight ended, and ends it if so. A side is down when its ped is missing or
    /// dead or its pool is empty. In player fights the player's loss is checked first, so if both
    /// are down at once the player loses; in spectator fights both down is a draw by knockout.
    /// </summary>
    private bool CheckKnockout()
    {
        Ped player = Game.Player.Character;
        if (!spectatorFight)
        {
            if (!player.Exists() || !player.IsAlive || leftHealth <= 0)
            {
                EndByKnockout(false, false);
                return true;
            }
            if (opponent == null || !opponent.Exists() || !opponent.IsAlive || rightHealth <= 0)
            {
                EndByKnockout(true, false);
                return true;
            }
        }
        else
        {
            bool leftDown = leftFighter == null || !leftFighter.Exists() || !leftFighter.IsAlive || leftHealth <= 0;
            bool rightDown = rightFighter == null || !rightFighter.Exists() || !rightFighter.IsAlive || rightHealth <= 0;
            if (leftDown && rightDown)
            {
                EndFight(StringTable.GetCachedString90(), true);
                return true;
            }
            if (leftDown)
            {
                EndByKnockout(false, true);
                return true;
            }
            if (rightDown)
            {
                EndByKnockout(true, true);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Awards every round not yet played, the current one included: a knockout in round 2 of 3 adds
    /// 2.
    /// </summary>
    private void EndByKnockout(bool leftWins, bool spectator)
    {
        int remainingRounds = roundCount - currentRound + 1;
        if (leftWins)
        {
            leftRoundWins += remainingRounds;
            EndFight(spectator ? StringTable.GetCachedString22() : StringTable.GetCachedString88(), true);
            return;
        }
        rightRoundWins += remainingRounds;
        EndFight(spectator ? StringTable.GetCachedString23() : StringTable.GetCachedString89(), true);
    }

    /// <summary>
    /// The side with more round wins takes the fight. On equal wins, the side that lost less of its
    /// maximum pool wins, and equal losses are a draw. At 1-1 with left at 300 of 500 (lost 200)
    /// and right at 400 of 550 (lost 150), the right side wins.
    /// </summary>
    private void EndByDecision()
    {
        if (leftRoundWins > rightRoundWins)
        {
            EndFight(spectatorFight ? StringTable.GetCachedString22() : StringTable.GetCachedString88(), false);
            return;
        }
        if (rightRoundWins > leftRoundWins)
        {
            EndFight(spectatorFight ? StringTable.GetCachedString23() : StringTable.GetCachedString89(), false);
            return;
        }
        int leftMax = spectatorFight ? ScaledHealth(leftHealthBonus) : MaxRoundHealth;
        int rightMax;
        if (!spectatorFight)
        {
            rightMax = ScaledHealth(careerMode ? CareerOpponentBonus() : opponentHealthBonus);
        }
        else
        {
            rightMax = ScaledHealth(rightHealthBonus);
        }
        int leftLost = leftMax - leftHealth;
        int rightLost = rightMax - rightHealth;
        if (rightLost > leftLost)
        {
            EndFight(spectatorFight ? StringTable.GetCachedString22() : StringTable.GetCachedString88(), false);
            return;
        }
        if (leftLost > rightLost)
        {
            EndFight(spectatorFight ? StringTable.GetCachedString23() : StringTable.GetCachedString89(), false);
            return;
        }
        EndFight(StringTable.GetCachedString90(), false);
    }

    /// <summary>
    /// Only one message at a time: a new call replaces the text and restarts the timer.
    /// </summary>
    private void ShowMessage(string text, int duration = 5000)
    {
        messageText = text;
        messageVisible = true;
        messageEndTime = Game.GameTime + duration;
    }

    /// <summary>
    /// Calls the style natives (font 0, scale, colour, centring, drop shadow), then draws the text
    /// through the begin, add and end display-text natives at screen-fraction coordinates.
    /// </summary>
    private void DrawLabel(string text, float x, float y, float scale, Color color, bool centre)
    {
        Function.Call((Hash)SetTextFont, 0);
        Function.Call((Hash)SetTextScale, scale, scale);
        Function.Call((Hash)SetTextColour, color.R, color.G, color.B, color.A);
        Function.Call((Hash)SetTextCentre, centre);
        Function.Call((Hash)SetTextDropShadow, 1);
        Function.Call((Hash)BeginTextCommandDisplayText, StringTable.GetCachedString136());
        Function.Call((Hash)AddTextComponentString, text);
        Function.Call((Hash)EndTextCommandDisplayText, x, y);
    }

    /// <summary>
    /// Like DrawLabel but always centred, with an optional outline and no drop shadow.
    /// </summary>
    private void DrawBanner(string text, double x, double y, double scale, Color color, bool outline)
    {
        Function.Call((Hash)SetTextFont, 0);
        Function.Call((Hash)SetTextScale, (float)scale, (float)scale);
        Function.Call((Hash)SetTextColour, color.R, color.G, color.B, color.A);
        Function.Call((Hash)SetTextCentre, true);
        if (outline)
        {
            Function.Call((Hash)SetTextOutline);
        }
        Function.Call((Hash)BeginTextCommandDisplayText, StringTable.GetCachedString136());
        Function.Call((Hash)AddTextComponentString, text);
        Function.Call((Hash)EndTextCommandDisplayText, (float)x, (float)y);
    }

    /// <summary>
    /// Draws the win text three times: a larger faint glow, a black shadow offset by 0.002, and the
    /// outlined main text. Scale rises from 1.55 to 2.0 halfway through and falls back. Alpha drops
    /// linearly over the last second; at 9500 ms it is 0.5, an opacity of 127.
    /// </summary>
    private void DrawWinBanner()
    {
        if (!winBannerActive)
        {
            return;
        }
        int elapsed = Game.GameTime - winBannerStartTime;
        if (elapsed > WinBannerDuration)
        {
            winBannerActive = false;
            return;
        }
        float alpha = 1f;
        int fadeStart = WinBannerDuration - BannerFadeDuration;
        if (elapsed > fadeStart)
        {
            alpha = 1f - (elapsed - fadeStart) / (float)BannerFadeDuration;
        }
        float progress = elapsed / (float)WinBannerDuration;
        float scale = 1.55f + (float)Math.Sin(progress * Math.PI) * 0.45f;
        int opacity = (int)(255f * alpha);
        float x = 0.5f;
        float y = 0.17f;

        // Glow
        Function.Call((Hash)SetTextFont, 7);
        Function.Call((Hash)SetTextScale, scale + 0.18f, scale + 0.18f);
        Function.Call((Hash)SetTextColour, 0, 255, 80, opacity / 4);
        Function.Call((Hash)SetTextCentre, true);
        Function.Call((Hash)BeginTextCommandDisplayText, StringTable.GetCachedString136());
        Function.Call((Hash)AddTextComponentString, StringTable.GetCachedString137());
        Function.Call((Hash)EndTextCommandDisplayText, x, y);

        // Shadow
        Function.Call((Hash)SetTextFont, 7);
        Function.Call((Hash)SetTextScale, scale, scale);
        Function.Call((Hash)SetTextColour, 0, 0, 0, opacity);
        Function.Call((Hash)SetTextCentre, true);
        Function.Call((Hash)BeginTextCommandDisplayText, StringTable.GetCachedString136());
        Function.Call((Hash)AddTextComponentString, StringTable.GetCachedString137());
        Function.Call((Hash)EndTextCommandDisplayText, x + 0.002f, y + 0.002f);

        // Main text
        Function.Call((Hash)SetTextFont, 7);
        Function.Call((Hash)SetTextScale, scale, scale);
        Function.Call((Hash)SetTextColour, 60, 255, 100, opacity);
        Function.Call((Hash)SetTextCentre, true);
        Function.Call((Hash)SetTextOutline);
        Function.Call((Hash)BeginTextCommandDisplayText, StringTable.GetCachedString136());
        Function.Call((Hash)AddTextComponentString, StringTable.GetCachedString137());
        Function.Call((Hash)EndTextCommandDisplayText, x, y);
    }

    /// <summary>
    /// Pops in over the first 250 ms as the scale eases from 2.45 to 3.5, then holds, and fades
    /// over the last second of 5 s. Drawn four times: glow, a shadow offset by 0.0045, the outlined
    /// main text and a smaller red highlight.
    /// </summary>
    private void DrawKnockoutBanner()
    {
        if (!knockoutBannerActive)
        {
            return;
        }
        int elapsed = Game.GameTime - knockoutBannerStartTime;
        if (elapsed > KnockoutBannerDuration)
        {
            knockoutBannerActive = false;
            return;
        }
        float alpha = 1f;
        int fadeStart = KnockoutBannerDuration - BannerFadeDuration;
        if (elapsed > fadeStart)
        {
            alpha = 1f - (elapsed - fadeStart) / (float)BannerFadeDuration;
        }
        float popIn = Math.Min(1f, elapsed / 250f);
        float scale = 2.45f + (float)Math.Sin(popIn * Math.PI * 0.5) * 1.05f;
        int opacity = (int)(255f * alpha);
        float x = 0.5f;
        float y = 0.42f;

        // Glow
        Function.Call((Hash)SetTextFont, 7);
        Function.Call((Hash)SetTextScale, scale + 0.4f, scale + 0.4f);
        Function.Call((Hash)SetTextColour, 255, 90, 0, opacity / 5);
        Function.Call((Hash)SetTextCentre, true);
        Function.Call((Hash)BeginTextCommandDisplayText, StringTable.GetCachedString136());
        Function.Call((Hash)AddTextComponentString, StringTable.GetCachedString138());
        Function.Call((Hash)EndTextCommandDisplayText, x, y);

        // Shadow
        Function.Call((Hash)SetTextFont, 7);
        Function.Call((Hash)SetTextScale, scale, scale);
        Function.Call((Hash)SetTextColour, 0, 0, 0, opacity);
        Function.Call((Hash)SetTextCentre, true);
        Function.Call((Hash)BeginTextCommandDisplayText, StringTable.GetCachedString136());
        Function.Call((Hash)AddTextComponentString, StringTable.GetCachedString138());
        Function.Call((Hash)EndTextCommandDisplayText, x + 0.0045f, y + 0.0045f);

        // Main text
        Function.Call((Hash)SetTextFont, 7);
        Function.Call((Hash)SetTextScale, scale, scale);
        Function.Call((Hash)SetTextColour, 255, 160, 20, opacity);
        Function.Call((Hash)SetTextCentre, true);
        Function.Call((Hash)SetTextOutline);
        Function.Call((Hash)BeginTextCommandDisplayText, StringTable.GetCachedString136());
        Function.Call((Hash)AddTextComponentString, StringTable.GetCachedString138());
        Function.Call((Hash)EndTextCommandDisplayText, x, y);

        // Inner highlight
        Function.Call((Hash)SetTextFont, 7);
        Function.Call((Hash)SetTextScale, scale - 0.12f, scale - 0.12f);
        Function.Call((Hash)SetTextColour, 255, 40, 40, opacity);
        Function.Call((Hash)SetTextCentre, true);
        Function.Call((Hash)BeginTextCommandDisplayText, StringTable.GetCachedString136());
        Function.Call((Hash)AddTextComponentString, StringTable.GetCachedString138());
        Function.Call((Hash)EndTextCommandDisplayText, x, y);
    }

    /// <summary>
    /// Sets up a player fight, restoring the saved career state on resume or starting fresh at
    /// round 1. It removes any old opponent, places the player in the left corner, then takes over
    /// the opponent preview ped or spawns the model in the right corner. Gloves and damage
    /// modifiers are applied and the intro begins; if no opponent can be made, the fight and career
    /// mode are cancelled.
    /// </summary>
    private void StartFight(bool resume = false)
    {
        fightActive = true;
        spectatorFight = false;
        restPeriod = false;
        introActive = false;
        // Resuming needs career mode, the resume flag and an active saved run all at once.
        if (careerMode && resume && careerRunActive)
        {
            currentRound = Math.Max(1, savedRound);
            roundCount = Math.Max(1, savedRoundCount);
            leftRoundWins = savedLeftRoundWins;
            rightRoundWins = savedRightRoundWins;
            // Saved pools are clamped to at least 1, so CheckKnockout does not end a resumed fight
            // at once.
            leftHealth = Math.Max(1, savedPlayerHealth);
            rightHealth = Math.Max(1, savedOpponentHealth);
            opponentModel = savedOpponentModel;
        }
        else
        {
            currentRound = 1;
            leftRoundWins = 0;
            rightRoundWins = 0;
            leftHealth = MaxRoundHealth;
            // In career mode the fresh snapshot is saved at once, so ContinueCareer has a round-1
            // state before the first periodic save.
            if (careerMode)
            {
                rightHealth = ScaledHealth(CareerOpponentBonus());
                careerRunActive = true;
                savedOpponentModel = opponentModel;
                savedRound = currentRound;
                savedRoundCount = roundCount;
                savedLeftRoundWins = leftRoundWins;
                savedRightRoundWins = rightRoundWins;
                savedPlayerHealth = leftHealth;
                savedOpponentHealth = rightHealth;
                SaveCareer();
            }
            else
            {
                rightHealth = ScaledHealth(opponentHealthBonus);
            }
        }
        // Taken after the pools are set, so the first round's loss is measured from these values.
        leftRoundStartHealth = leftHealth;
        rightRoundStartHealth = rightHealth;
        Ped player = Game.Player.Character;
        if (opponent != null && opponent.Exists())
        {
            RemoveGloves(opponent);
            opponent.Delete();
            opponent = null;
        }
        Teleport(player, new Vector3(LeftCorner.X, LeftCorner.Y, LeftCorner.Z), LeftCorner.W);
        Function.Call((Hash)ClearPedTasksImmediately, player);
        // Game health is set to 200 so UpdateFight's loss measurement starts from zero.
        player.Health = 200;
        player.Armor = 0;
        player.Weapons.Select(WeaponHash.Unarmed, true);
        DestroyPreviewCamera();
        // The preview field is cleared before the preview ped becomes the opponent, so later
        // preview cleanup cannot delete it.
        if (opponentPreviewPed != null && opponentPreviewPed.Exists())
        {
            opponent = opponentPreviewPed;
            opponentPreviewPed = null;
            ReleasePreviewPed(opponent);
            Teleport(opponent, new Vector3(RightCorner.X, RightCorner.Y, RightCorner.Z), RightCorner.W);
        }
        else
        {
            opponent = SpawnPed(opponentModel, new Vector3(RightCorner.X, RightCorner.Y, RightCorner.Z), RightCorner.W);
        }
        if (opponent == null)
        {
            fightActive = false;
            spectatorFight = false;
            careerMode = false;
            ShowMessage(StringTable.GetCachedString139(), 3000);
            return;
        }
        // Max and current health of 200 match the baseline UpdateFight measures against.
        Function.Call((Hash)SetEntityMaxHealth, opponent.Handle, 200);
        opponent.Health = 200;
        opponent.Armor = 0;
        opponent.Weapons.Select(WeaponHash.Unarmed, true);
        opponent.BlockPermanentEvents = true;
        ApplyGloveMode(player);
        ApplyGloveMode(opponent);
        // Both the AI and player melee modifiers are set to playerMeleeModifier. UpdateFight then
        // scales the game damage left after that.
        Function.Call((Hash)SetAiMeleeDamageModifier, playerMeleeModifier);
        Function.Call((Hash)SetPlayerMeleeDamageModifier, Game.Player, playerMeleeModifier);
        roundEndTime = Game.GameTime + roundDuration * 1000;
        ShowMessage(string.Format(StringTable.GetCachedString128(), currentRound), 2000);
        Wait(500);
        StartIntro();
    }

    /// <summary>
    /// Same shape as StartFight for two AI fighters: pools come from the left and right bonuses,
    /// and preview peds are reused where present or models spawned otherwise. If either fighter is
    /// missing, both are deleted, the fight is cancelled and a message is shown.
    /// </summary>
    private void StartSpectatorFight()
    {
        fightActive = true;
        spectatorFight = true;
        DestroyPreviewCamera();
        restPeriod = false;
        currentRound = 1;
        leftRoundWins = 0;
        rightRoundWins = 0;
        leftHealth = ScaledHealth(leftHealthBonus);
        rightHealth = ScaledHealth(rightHealthBonus);
        leftRoundStartHealth = leftHealth;
        rightRoundStartHealth = rightHealth;
        if (leftPreviewPed != null && leftPreviewPed.Exists())
        {
            leftFighter = leftPreviewPed;
            leftPreviewPed = null;
            ReleasePreviewPed(leftFighter);
            Teleport(leftFighter, new Vector3(LeftCorner.X, LeftCorner.Y, LeftCorner.Z), LeftCorner.W);
        }
        else
        {
            leftFighter = SpawnPed(leftModel, new Vector3(LeftCorner.X, LeftCorner.Y, LeftCorner.Z), LeftCorner.W);
        }
        if (rightPreviewPed != null && rightPreviewPed.Exists())
        {
            rightFighter = rightPreviewPed;
            rightPreviewPed = null;
            ReleasePreviewPed(rightFighter);
            Teleport(rightFighter, new Vector3(RightCorner.X, RightCorner.Y, RightCorner.Z), RightCorner.W);
        }
        else
        {
            rightFighter = SpawnPed(rightModel, new Vector3(RightCorner.X, RightCorner.Y, RightCorner.Z), RightCorner.W);
        }
        if (leftFighter != null)
        {
            Function.Call((Hash)SetEntityMaxHealth, leftFighter.Handle, 200);
            leftFighter.Health = 200;
            leftFighter.Armor = 0;
            leftFighter.Weapons.Select(WeaponHash.Unarmed, true);
            leftFighter.IsInvincible = false;
            leftFighter.BlockPermanentEvents = true;
        }
        if (rightFighter != null)
        {
            Function.Call((Hash)SetEntityMaxHealth, rightFighter.Handle, 200);
            rightFighter.Health = 200;
            rightFighter.Armor = 0;
            rightFighter.Weapons.Select(WeaponHash.Unarmed, true);
            rightFighter.IsInvincible = false;
            rightFighter.BlockPermanentEvents = true;
        }
        if (leftFighter == null || !leftFighter.Exists() || rightFighter == null || !rightFighter.Exists())
        {
            if (leftFighter != null && leftFighter.Exists())
            {
                leftFighter.Delete();
            }
            if (rightFighter != null && rightFighter.Exists())
            {
                rightFighter.Delete();
            }
            leftFighter = null;
            rightFighter = null;
            fightActive = false;
            spectatorFight = false;
            // The stake taken for this fight is handed back.
            if (betPlaced)
            {
                Game.Player.Money += betAmount;
                betPlaced = false;
            }
            ShowMessage(StringTable.GetCachedString140(), 3000);
            return;
        }
        if (glovesEnabled)
        {
            AttachGloves(leftFighter);
            AttachGloves(rightFighter);
        }
        else
        {
            RemoveGloves(leftFighter);
            RemoveGloves(rightFighter);
        }
        // Only the AI modifier is changed for a spectator fight.
        Function.Call((Hash)SetAiMeleeDamageModifier, spectateMeleeModifier);
        roundEndTime = Game.GameTime + roundDuration * 1000;
        ShowMessage(string.Format(StringTable.GetCachedString128(), currentRound), 2000);
        Teleport(leftFighter, new Vector3(LeftCorner.X, LeftCorner.Y, LeftCorner.Z), LeftCorner.W);
        Teleport(rightFighter, new Vector3(RightCorner.X, RightCorner.Y, RightCorner.Z), RightCorner.W);
        leftFighter.Task.StandStill(500);
        rightFighter.Task.StandStill(500);
        Wait(500);
        StartIntro();
    }

    /// <summary>
    /// Adds 50 reputation, checks for a rank rise, and pays the reward for the resulting rank. The
    /// message shows the reward and the new reputation, and the career is saved.
    /// </summary>
    private void AwardCareerWin()
    {
        reputation += 50;
        CheckRankUp();
        int reward = rankRewards[Math.Min(currentRank, rankRewards.Length - 1)];
        Game.Player.Money += reward;
        ShowMessage(string.Format(StringTable.GetCachedString141(), reward, reputation), 4000);
        SaveCareer();
    }

    /// <summary>
    /// Uses one fixed dictionary and clip, waiting up to 4 s for the dictionary. The player gets a
    /// 10 s stand-still task first. If the dictionary does not load, the ped stands still for 10 s.
    /// </summary>
    private void PlayDefeatAnimation(Ped ped)
    {
        if (ped == null || !ped.Exists())
        {
            return;
        }
        Function.Call((Hash)RequestAnimDict, StringTable.GetCachedString135());
        int timeout = Game.GameTime + 4000;
        while (!Function.Call<bool>((Hash)HasAnimDictLoaded, StringTable.GetCachedString135()) && Game.GameTime < timeout)
        {
            Wait(0);
        }
        if (!ped.Exists())
        {
            return;
        }
        Function.Call((Hash)ClearPedTasksImmediately, ped.Handle);
        Wait(50);
        if (ped == Game.Player.Character)
        {
            Function.Call((Hash)TaskStandStill, ped.Handle, 10000);
            Wait(50);
        }
        if (Function.Call<bool>((Hash)HasAnimDictLoaded, StringTable.GetCachedString135()))
        {
            Function.Call((Hash)TaskPlayAnim, ped.Handle, StringTable.GetCachedString135(), StringTable.GetCachedString131(), 8f, -8f, 10000, 1, 0f, false, false, false);
            return;
        }
        ped.Task.StandStill(10000);
    }

    /// <summary>
    /// Stops fight updates and settles the career: a player win awards and advances it, any other
    /// result resets the run. Non-career player wins are paid, the result is announced and any bet
    /// is settled. The knockout banner and outro follow, then after a fade-out Cleanup runs and the
    /// player is moved back to the ring marker.
    /// </summary>
    private void EndFight(string winner, bool knockout = false)
    {
        fightActive = false;
        introActive = false;
        restPeriod = false;
        if (careerMode && winner == StringTable.GetCachedString88())
        {
            AwardCareerWin();
            AdvanceCareer();
        }
        else if (careerMode)
        {
            ResetCareer();
        }
        UpdateCareerItem();
        if (!careerMode && !spectatorFight && winner == StringTable.GetCachedString88())
        {
            int reward = knockout ? KnockoutWinReward : DecisionWinReward;
            Game.Player.Money += reward;
            Notification.Show(knockout ? string.Format(StringTable.GetCachedString143(), reward) : string.Format(StringTable.GetCachedString142(), reward), false);
        }
        if (winner == StringTable.GetCachedString90())
        {
            Notification.Show(knockout ? StringTable.GetCachedString145() : StringTable.GetCachedString144(), false);
        }
        else
        {
            Notification.Show(StringTable.GetCachedString146() + winner + StringTable.GetCachedString102(), false);
        }
        if (spectatorFight && betPlaced)
        {
            // A winning bet pays twice the stake taken at the start, so 500 staked returns 1000, a
            // net gain of 500.
            if ((winner == StringTable.GetCachedString22() && betSide == 1) || (winner == StringTable.GetCachedString23() && betSide == 2))
            {
                Game.Player.Money += betAmount * 2;
                Notification.Show(string.Format(StringTable.GetCachedString147(), betAmount), false);
            }
            else
            {
                Notification.Show(StringTable.GetCachedString148(), false);
            }
        }
        // The knockout banner shows under a 4 s control lock, is turned off, and then the outro
        // runs.
        if (knockout)
        {
            ShowKnockoutBanner();
            WaitWithControlsLocked(4000);
            knockoutBannerActive = false;
            PlayOutro(winner, true);
        }
        else
        {
            if (winner != StringTable.GetCachedString90())
            {
                PlayWinSound();
            }
            PlayOutro(winner, false);
        }
        winBannerActive = false;
        messageVisible = false;
        if (!Function.Call<bool>((Hash)IsScreenFadedOut))
        {
            Function.Call((Hash)DoScreenFadeOut, 800);
            int fadeTimeout = Game.GameTime + 1500;
            while (!Function.Call<bool>((Hash)IsScreenFadedOut) && Game.GameTime < fadeTimeout)
            {
                Wait(0);
            }
        }
        // Cleanup runs while the screen is dark; TeleportPlayerSafely fades it back in.
        Cleanup();
        Ped player = Game.Player.Character;
        // The player goes back to the ring marker, facing the left corner's heading.
        TeleportPlayerSafely(player, CurrentRingMarker, LeftCorner.W);
    }

    /// <summary>
    /// Counts the win. At five wins the run is completed and the snapshot cleared. Otherwise a new
    /// random allowed opponent is chosen and the snapshot reset to round 1, which ContinueCareer
    /// starts from next time.
    /// </summary>
    private void AdvanceCareer()
    {
        careerWins++;
        if (careerWins >= CareerWinsToComplete)
        {
            careerCompleted = true;
            careerRunActive = false;
            savedOpponentModel = StringTable.GetCachedString0();
            savedRound = 1;
            savedRoundCount = roundCount;
            savedLeftRoundWins = 0;
            savedRightRoundWins = 0;
            savedPlayerHealth = MaxRoundHealth;
            savedOpponentHealth = MaxRoundHealth;
            SaveCareer();
            UpdateCareerItem();
            Notification.Show(StringTable.GetCachedString149(), false);
            return;
        }
        Random random = new Random();
        string[] candidates = pedModels.Where(model => !IsBlockedModel(model)).ToArray();
        if (candidates.Length == 0)
        {
            careerRunActive = false;
            careerCompleted = false;
            careerWins = 0;
            SaveCareer();
            UpdateCareerItem();
            return;
        }
        opponentModel = candidates[random.Next(candidates.Length)];
        careerRunActive = true;
        careerCompleted = false;
        savedOpponentModel = opponentModel;
        savedRound = 1;
        savedRoundCount = roundCount;
        savedLeftRoundWins = 0;
        savedRightRoundWins = 0;
        savedPlayerHealth = MaxRoundHealth;
        savedOpponentHealth = ScaledHealth(CareerOpponentBonus());
        SaveCareer();
        UpdateCareerItem();
    }

    /// <summary>
    /// Resolves the name the same way as stage 0 of the preview queue, then blocks: up to 5 s for
    /// the model to load and up to 3 s for collision around the new ped. Any failure shows a
    /// notification and returns null, and the finally block releases the model request once a model
    /// was resolved.
    /// </summary>
    private Ped SpawnPed(string modelName, Vector3 position, float heading)
    {
        if (string.IsNullOrWhiteSpace(modelName))
        {
            return null;
        }
        if (IsBlockedModel(modelName))
        {
            Notification.Show(StringTable.GetCachedString103() + modelName + StringTable.GetCachedString102(), false);
            return null;
        }
        Model model = default(Model);
        try
        {
            string name = modelName.Trim();
            uint hash;
            if (uint.TryParse(name, out hash))
            {
                model = new Model((int)hash);
            }
            else
            {
                PedHash pedHash;
                if (Enum.TryParse(name, true, out pedHash))
                {
                    model = new Model(pedHash);
                }
                else
                {
                    model = new Model(name);
                }
            }
            if (!model.IsValid)
            {
                Notification.Show(StringTable.GetCachedString104() + name + StringTable.GetCachedString102(), false);
                return null;
            }
            // The request is given a timeout and is also followed by an explicit wait loop with
            // its own 5 s limit.
            model.Request(5000);
            int loadTimeout = Game.GameTime + 5000;
            while (!model.IsLoaded && Game.GameTime < loadTimeout)
            {
                Wait(0);
            }
            if (!model.IsLoaded)
            {
                Notification.Show(StringTable.GetCachedString150() + name + StringTable.GetCachedString102(), false);
                return null;
            }
            // Unlike the preview path, which checks IsPed before requesting, the ped check here
            // comes only after loading.
            if (!model.IsPed)
            {
                Notification.Show(StringTable.GetCachedString151() + name + StringTable.GetCachedString102(), false);
                return null;
            }
            Function.Call((Hash)RequestCollisionAtCoord, position.X, position.Y, position.Z);
            Ped ped = World.CreatePed(model, position, 0f);
            if (ped == null || !ped.Exists())
            {
                Notification.Show(StringTable.GetCachedString152() + name + StringTable.GetCachedString102(), false);
                return null;
            }
            int collisionTimeout = Game.GameTime + 3000;
            while (ped.Exists() && !Function.Call<bool>((Hash)HasCollisionLoadedAroundEntity, ped.Handle) && Game.GameTime < collisionTimeout)
            {
                Wait(0);
            }
            Function.Call((Hash)SetEntityHeading, ped.Handle, heading);
            Function.Call((Hash)SetEntityVelocity, ped.Handle, 0f, 0f, 0f);
            return ped;
        }
        catch (Exception ex)
        {
            Notification.Show(StringTable.GetCachedString153() + modelName + StringTable.GetCachedString106() + ex.Message + StringTable.GetCachedString107(), false);
            return null;
        }
        finally
        {
            if (model != default(Model))
            {
                model.MarkAsNoLongerNeeded();
            }
        }
    }

    /// <summary>
    /// Skips missing entities; otherwise it sets position, then heading, and yields one frame, so
    /// each call in a setup sequence takes a frame.
    /// </summary>
    private void Teleport(Entity entity, Vector3 position, float heading)
    {
        if (entity == null || !entity.Exists())
        {
            return;
        }
        entity.Position = position;
        entity.Heading = heading;
        Wait(0);
    }

    /// <summary>
    /// Stops the ped, then freezes it, makes it invincible and turns off ragdoll. It requests
    /// collision at the destination and waits up to 60 frames for it, moves the ped, restores the
    /// flags and fades the screen in.
    /// </summary>
    private void TeleportPlayerSafely(Ped ped, Vector3 position, float heading)
    {
        if (ped == null || !ped.Exists())
        {
            return;
        }
        Function.Call((Hash)ClearPedTasksImmediately, ped.Handle);
        Function.Call((Hash)SetEntityVelocity, ped.Handle, 0f, 0f, 0f);
        Function.Call((Hash)SetPedCanRagdoll, ped.Handle, false);
        Function.Call((Hash)SetEntityInvincible, ped.Handle, true);
        Function.Call((Hash)FreezeEntityPosition, ped.Handle, true);
        Function.Call((Hash)RequestCollisionAtCoord, position.X, position.Y, position.Z);
        Function.Call((Hash)PrepareCollisionAtCoord, position.X, position.Y, position.Z);
        for (int attempt = 0; attempt < 60; attempt++)
        {
            if (Function.Call<bool>((Hash)HasCollisionLoadedAroundEntity, ped.Handle))
            {
                break;
            }
            Wait(0);
        }
        Teleport(ped, position, heading);
        Function.Call((Hash)FreezeEntityPosition, ped.Handle, false);
        Function.Call((Hash)SetPedCanRagdoll, ped.Handle, true);
        Function.Call((Hash)SetEntityInvincible, ped, false);
        Function.Call((Hash)DoScreenFadeIn, 800);
    }

    /// <summary>
    /// Removes any existing pair, then loads the glove model for up to 3 s, giving up silently if
    /// it fails. Two props are created at the ped, made mission entities and attached one to each
    /// bone. They are recorded per ped and in the global list, so RemoveGloves and Cleanup can find
    /// them.
    /// </summary>
    private void AttachGloves(Ped ped)
    {
        if (ped == null || !ped.Exists())
        {
            return;
        }
        RemoveGloves(ped);
        Model gloveModel = new Model(StringTable.GetCachedString154());
        gloveModel.Request();
        int timeout = Game.GameTime + 3000;
        while (!gloveModel.IsLoaded && Game.GameTime < timeout)
        {
            Wait(0);
        }
        if (!gloveModel.IsLoaded)
        {
            return;
        }
        Prop firstGlove = World.CreateProp(gloveModel, ped.Position, true, true);
        Prop secondGlove = World.CreateProp(gloveModel, ped.Position, true, true);
        if (firstGlove != null && firstGlove.Exists())
        {
            Function.Call((Hash)SetEntityAsMissionEntity, firstGlove.Handle, true, true);
        }
        if (secondGlove != null && secondGlove.Exists())
        {
            Function.Call((Hash)SetEntityAsMissionEntity, secondGlove.Handle, true, true);
        }
        Function.Call((Hash)AttachEntityToEntity, secondGlove, ped, Function.Call<int>((Hash)GetPedBoneIndex, ped, FirstGloveBone), 0.05f, 0f, 0.04f, 0f, 90f, -90f, true, true, false, true, 1, true);
        Function.Call((Hash)AttachEntityToEntity, firstGlove, ped, Function.Call<int>((Hash)GetPedBoneIndex, ped, SecondGloveBone), 0.05f, 0f, -0.04f, 0f, 90f, 90f, true, true, false, true, 1, true);
        if (!pedGloves.ContainsKey(ped))
        {
            pedGloves[ped] = new List<Prop>();
        }
        pedGloves[ped].Add(secondGlove);
        pedGloves[ped].Add(firstGlove);
        gloveProps.Add(firstGlove);
        gloveProps.Add(secondGlove);
        gloveModel.MarkAsNoLongerNeeded();
    }

    /// <summary>
    /// Deletes the ped's recorded pair and drops it from both collections. It then also deletes any
    /// listed prop still attached to the ped. Both loops run over copies because the lists change
    /// inside them.
    /// </summary>
    private void RemoveGloves(Ped ped)
    {
        if (ped == null || !ped.Exists())
        {
            return;
        }
        List<Prop> gloves;
        if (pedGloves.TryGetValue(ped, out gloves))
        {
            foreach (Prop glove in gloves.ToList())
            {
                if (glove != null && glove.Exists())
                {
                    glove.Delete();
                }
                gloveProps.Remove(glove);
            }
            gloves.Clear();
            pedGloves.Remove(ped);
        }
        foreach (Prop prop in gloveProps.ToList())
        {
            if (prop != null && prop.Exists() && prop.IsAttachedTo(ped))
            {
                prop.Delete();
                gloveProps.Remove(prop);
            }
        }
    }

    /// <summary>
    /// Deletes previews, fight peds and every listed glove prop, puts both melee damage modifiers
    /// back to 1, and resets fight, career-mode and bet state.
    /// </summary>
    private void Cleanup()
    {
        DestroyPreviewCamera();
        DeleteOpponentPreview();
        DeleteFighterPreviews();
        if (opponent != null && opponent.Exists())
        {
            opponent.Delete();
        }
        if (leftFighter != null && leftFighter.Exists())
        {
            leftFighter.Delete();
        }
        if (rightFighter != null && rightFighter.Exists())
        {
            rightFighter.Delete();
        }
        opponent = null;
        leftFighter = null;
        rightFighter = null;
        foreach (Prop prop in gloveProps)
        {
            if (prop != null && prop.Exists())
            {
                prop.Delete();
            }
        }
        gloveProps.Clear();
        Function.Call((Hash)SetAiMeleeDamageModifier, 1f);
        Function.Call((Hash)SetPlayerMeleeDamageModifier, Game.Player, 1f);
        spectatorFight = false;
        careerMode = false;
        restPeriod = false;
        introActive = false;
        betPlaced = false;
        betSide = 0;
        currentRound = 0;
        leftRoundWins = 0;
        rightRoundWins = 0;
        leftHealth = 0;
        rightHealth = 0;
    }

    /// <summary>
    /// Disables the control in control groups 0 and 2 for the current frame, so it has to be called
    /// every frame the control should stay off.
    /// </summary>
    private void DisableControl(Control control)
    {
        Function.Call((Hash)DisableControlAction, 0, (int)control, true);
        Function.Call((Hash)DisableControlAction, 2, (int)control, true);
    }

    /// <summary>
    /// Reads the choice by index into pedModels, which lines up with the selector because both come
    /// from the same array.
    /// </summary>
    private void OnOpponentChanged(object sender, ItemChangedEventArgs<string> e)
    {
        opponentModel = pedModels[opponentSelector.SelectedIndex];
        if (fightMenu.Visible)
        {
            QueuePreview(0, opponentModel, RightCorner, true);
        }
    }

    private void OnOpponentHealthChanged(object sender, ItemChangedEventArgs<int> e)
    {
        opponentHealthBonus = opponentHealthSelector.SelectedItem;
    }

    private void OnStartFightActivated(object sender, EventArgs e)
    {
        mainMenu.Visible = false;
        fightMenu.Visible = false;
        StartFight(false);
    }

    private void OnLeftHealthChanged(object sender, ItemChangedEventArgs<int> e)
    {
        leftHealthBonus = leftHealthSelector.SelectedItem;
    }

    private void OnRightHealthChanged(object sender, ItemChangedEventArgs<int> e)
    {
        rightHealthBonus = rightHealthSelector.SelectedItem;
    }

    /// <summary>
    /// Shares roundCount with the fight menu's round selector, so whichever changed last sets the
    /// count for both fight types.
    /// </summary>
    private void OnSpectateRoundsChanged(object sender, ItemChangedEventArgs<int> e)
    {
        roundCount = spectateRoundsSelector.SelectedItem;
    }

    /// <summary>
    /// Gloves are reapplied to the spectator previews and to any spectator fighters, the peds this
    /// menu controls.
    /// </summary>
    private void OnSpectatePropModeChanged(object sender, ItemChangedEventArgs<string> e)
    {
        glovesEnabled = spectatePropModeSelector.SelectedIndex == 0;
        ApplyGloveMode(leftPreviewPed);
        ApplyGloveMode(rightPreviewPed);
        ApplyGloveMode(leftFighter);
        ApplyGloveMode(rightFighter);
    }

    /// <summary>
    /// The first side option means no bet. Any other side checks the stake against the player's
    /// cash and takes it now. With too little cash a message is shown and the fight does not start.
    /// </summary>
    private void OnStartSpectateActivated(object sender, EventArgs e)
    {
        betPlaced = false;
        betSide = 0;
        betAmount = betAmountSelector.SelectedItem;
        string side = betSideSelector.SelectedItem;
        if (side != StringTable.GetCachedString21())
        {
            if (Game.Player.Money < betAmount)
            {
                ShowMessage(StringTable.GetCachedString160(), 3000);
                return;
            }
            Game.Player.Money -= betAmount;
            // The left-fighter option maps to 1; any other non-first option maps to 2.
            betSide = (side == StringTable.GetCachedString22()) ? 1 : 2;
            betPlaced = true;
            string sideName = betSide == 1 ? StringTable.GetCachedString162() : StringTable.GetCachedString161();
            ShowMessage(string.Format(StringTable.GetCachedString163(), betAmount, sideName, Game.Player.Money), 3000);
        }
        mainMenu.Visible = false;
        spectateMenu.Visible = false;
        StartSpectatorFight();
    }

    /// <summary>
    /// Turns career mode on before anything starts, since StartFight and StartNewCareer read it. An
    /// unfinished run resumes; otherwise a new career begins.
    /// </summary>
    private void OnCareerActivated(object sender, EventArgs e)
    {
        mainMenu.Visible = false;
        careerMode = true;
        if (careerRunActive && !careerCompleted)
        {
            ContinueCareer();
            return;
        }
        StartNewCareer();
    }

    /// <summary>
    /// Shows reputation together with the title for the rank computed from it.
    /// </summary>
    private void OnRankActivated(object sender, EventArgs e)
    {
        string title = GetRankTitle();
        Notification.Show(string.Format(StringTable.GetCachedString164(), reputation) + StringTable.GetCachedString165() + title, false);
    }
}
