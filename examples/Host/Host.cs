// The host: does what BepInEx's chainloader and the game do, and no more. It makes the stand-in
// game's content, loads the plugin as the chainloader does, starts the game and steps its frames.
// `dotnet run --project examples/Host [-- -config <dir>]` prints what loaded; tests call Boot().
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using FeelGood;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;

public static class Host
{
    // The running game, as a test sees it and acts in it as the local player.
    public sealed class World
    {
        public string ConfigDir;
        public GameObject PluginObject;
        public FeelGoodPlugin Plugin;
        public GameObject Vanilla;
        public ZNet Net;
        public ZNetScene Scene;
        public ObjectDB Db;
        public Game Game;
        public ZoneSystem Zone;
        public EnvMan Env;
        public Hud Hud;
        public MessageHud Messages;
        public InventoryGui Gui;
        public EventSystem Events;
        public Player Player;

        public string ConfigPath => Plugin.Config.ConfigFilePath;

        public void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) StandInLoop.Step();
        }

        public void Run(float seconds) => StandInLoop.Run(seconds);

        public GameObject Prefab(string name) => Scene.GetPrefab(name);

        // Puts items into the player's inventory, as picking them up does.
        public ItemDrop.ItemData Give(string prefab, int amount = 1)
        {
            Player.GetInventory().AddItem(Prefab(prefab), amount);
            return Player.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        // Stands two metres before the point, facing it, and looks at it.
        public void LookAt(Vector3 point)
        {
            Vector3 flat = new Vector3(point.x, 0f, point.z) - Player.transform.position;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.01f) flat = Vector3.forward;
            Player.transform.position = new Vector3(point.x, 0f, point.z) - flat.normalized * 2f;
            Player.SetLookDir(point - Player.m_eye.position);
            Player.UpdateEyeRotation();
        }

        // Builds a piece of the tool in hand at the point, through the build menu: the piece must be
        // one the player may build (known, in the tool's table). Gives the placed piece or null.
        public GameObject Place(string piece, Vector3 at, float yaw = 0f)
        {
            Player.UpdateKnownRecipesList();
            Piece p = Player.m_buildPieces?.m_availablePieces.Find(x => x.gameObject.name == piece);
            if (p == null || !Player.SetSelectedPiece(p)) return null;
            LookAt(at);
            Player.m_placeRotation = Mathf.RoundToInt(yaw / Player.m_placeRotationDegrees);
            var before = new HashSet<Piece>(global::Piece.s_allPieces);
            if (!Player.TryPlacePiece(p)) return null;
            return global::Piece.s_allPieces.LastOrDefault(x => !before.Contains(x) && Utils.GetPrefabName(x.gameObject) == piece)?.gameObject;
        }

        // Uses what the player looks at (E; alt is Shift+E).
        public bool Interact(GameObject target, bool alt = false, bool hold = false)
        {
            LookAt(target.transform.position + Vector3.up);
            return Player.Interact(target, hold, alt);
        }

        public void Shutdown() => Host.Shutdown();
    }

    static World s_world;
    static string s_tempDir;
    static readonly string[] s_processArgs = Environment.GetCommandLineArgs();

    public static int Main(string[] args)
    {
        int at = Array.IndexOf(args, "-config");
        World w = Boot(at >= 0 && at + 1 < args.Length ? args[at + 1] : null, args);
        w.Run(1f);

        BepInPlugin meta = w.Plugin.Info.Metadata;
        System.Console.WriteLine();
        System.Console.WriteLine($"Plugin: {meta.Name} {meta.Version} ({meta.GUID}) from {w.Plugin.Info.Location}");
        System.Console.WriteLine($"Config: {w.ConfigPath}");
        List<MethodBase> patched = Harmony.GetAllPatchedMethods().ToList();
        System.Console.WriteLine($"Harmony patches: {patched.Sum(m => Count(Harmony.GetPatchInfo(m)))} on {patched.Count} methods");
        foreach (MethodBase m in patched.OrderBy(m => m.DeclaringType.FullName + "." + m.Name))
        {
            HarmonyLib.Patches p = Harmony.GetPatchInfo(m);
            System.Console.WriteLine($"  {m.DeclaringType.FullName}.{m.Name}({string.Join(", ", m.GetParameters().Select(x => x.Name))}):"
                + $" {p.Prefixes.Count} prefix, {p.Postfixes.Count} postfix, {p.Transpilers.Count} transpiler, {p.Finalizers.Count} finalizer");
        }
        System.Console.WriteLine($"Items: {ItemManager.Instance.Items.Count}");
        foreach (var item in ItemManager.Instance.Items)
            System.Console.WriteLine($"  {item.ItemPrefab.name}: {Localization.instance.Localize(item.ItemDrop.m_itemData.m_shared.m_name)}");
        System.Console.WriteLine($"Pieces: {PieceManager.Instance.Pieces.Count}");
        foreach (var piece in PieceManager.Instance.Pieces)
            System.Console.WriteLine($"  {piece.PiecePrefab.name}: {Localization.instance.Localize(piece.Piece.m_name)} ({piece.PieceTable})");
        w.Shutdown();
        return 0;
    }

    static int Count(HarmonyLib.Patches p) => p.Prefixes.Count + p.Postfixes.Count + p.Transpilers.Count + p.Finalizers.Count;

    // Starts the mod in a fresh game: the previous world, if any, is shut down first. The config file
    // goes to configDir (a new temp folder, removed again at shutdown, when null); args are the game
    // process's command line (e.g. -savedir <dir>), this process's own when null.
    public static World Boot(string configDir = null, string[] args = null)
    {
        Shutdown();
        SetCommandLine(args ?? s_processArgs.Skip(1).ToArray());
        // A fixed seed, so that a run of the world repeats.
        UnityEngine.Random.InitState(1);
        if (configDir == null) configDir = s_tempDir = Directory.CreateTempSubdirectory("feelgood-").FullName;
        var w = s_world = new World { ConfigDir = configDir };

        // The game's prefabs, asleep under an inactive holder.
        w.Vanilla = new GameObject("_VanillaPrefabs");
        w.Vanilla.SetActive(false);
        var prefabs = new List<GameObject>();
        var items = new List<GameObject>();
        Content.Build(w.Vanilla.transform, prefabs, items);
        foreach (var word in Content.Words) Localization.instance.AddWord("English", word.Key, word.Value);
        Localization.instance.SetLanguage("English");

        // The chainloader: the plugin's config under its folder, then Awake.
        Paths.ConfigPath = w.ConfigDir;
        w.PluginObject = new GameObject("BepInEx_Manager");
        w.Plugin = w.PluginObject.AddComponent<FeelGoodPlugin>();

        // The game's main scene wakes: network, prefab table, item database, the world session
        // with its zones, land, day cycle and navigation, HUD and inventory screen; then Jotunn adds
        // the mod's items and pieces.
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        w.Net = main.AddComponent<ZNet>();
        w.Scene = main.AddComponent<ZNetScene>();
        w.Scene.m_prefabs.AddRange(prefabs);
        w.Db = main.AddComponent<ObjectDB>();
        w.Db.m_items.AddRange(items);
        var rested = ScriptableObject.CreateInstance<SE_Rested>();
        rested.name = "Rested";
        w.Db.m_StatusEffects.Add(rested);
        w.Game = main.AddComponent<Game>();
        w.Zone = main.AddComponent<ZoneSystem>();
        w.Env = main.AddComponent<EnvMan>();
        new WorldGenerator();
        main.AddComponent<Pathfinding>();
        main.SetActive(true);
        w.Events = new GameObject("EventSystem").AddComponent<EventSystem>();
        var hud = new GameObject("Hud");
        w.Hud = hud.AddComponent<Hud>();
        w.Messages = hud.AddComponent<MessageHud>();
        hud.AddComponent<HotkeyBar>();
        w.Gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        PrefabManager.RaiseVanillaPrefabsAvailable();
        w.Step();

        // The game spawns the local player.
        var player = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        player.SetActive(false);
        player.AddComponent<ZNetView>();
        player.AddComponent<Rigidbody>();
        player.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
        player.AddComponent<VisEquipment>();
        w.Player = player.AddComponent<Player>();
        w.Player.m_tombstone = w.Prefab("Player_tombstone");
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(player.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        w.Player.m_eye = eye.transform;
        var vis = player.GetComponent<VisEquipment>();
        vis.m_rightHand = new GameObject("RightHand").transform;
        vis.m_rightHand.SetParent(player.transform, false);
        vis.m_rightHand.localPosition = new Vector3(0.3f, 1.2f, 0.2f);
        vis.m_leftHand = new GameObject("LeftHand").transform;
        vis.m_leftHand.SetParent(player.transform, false);
        vis.m_leftHand.localPosition = new Vector3(-0.3f, 1.2f, 0.2f);
        var spine = new GameObject("Spine2").transform;
        spine.SetParent(player.transform, false);
        spine.localPosition = new Vector3(0f, 1.3f, 0f);
        player.SetActive(true);
        PlayerProfile profile = w.Game.GetPlayerProfile();
        profile.SetName("Tester");
        w.Player.SetPlayerID(profile.GetPlayerID(), profile.GetName());
        w.Player.SetLocalPlayer();
        w.Step(2);
        return w;
    }

    // Ends the world: the plugin goes first (its OnDestroy removes the patches), then every object,
    // then what the stand-in keeps process-wide.
    public static void Shutdown()
    {
        if (s_world == null) return;
        s_world = null;
        if (FeelGoodPlugin.Instance != null) UnityEngine.Object.DestroyImmediate(FeelGoodPlugin.Instance.gameObject);
        foreach (GameObject root in StandInLoop.Roots()) UnityEngine.Object.DestroyImmediate(root);
        StandInLoop.s_live.Clear();
        StandInLoop.s_coroutines.Clear();
        StandInLoop.s_pendingDestroy.Clear();
        StandInLoop.s_assets.Clear();
        StandInLoop.FixedSteps = 0;
        Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = 0f;
        Time.timeScale = 1f;

        PrefabManager.Reset();
        SynchronizationManager.Reset();
        ItemManager.Instance.Items.Clear();
        ItemManager.Instance.StatusEffects.Clear();
        PieceManager.Instance.Pieces.Clear();
        PieceManager.Instance.PieceTables.Clear();
        PieceManager.Instance.PieceCategories.Clear();
        LocalizationManager.Instance.ModLocalization.Translations.Clear();
        BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();

        Localization.instance = new Localization();
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        ZNet.m_world = null;
        WorldGenerator.instance = null;
        Game.m_profile = null;
        Game.m_paused = false;
        ZInput.m_buttonsDown.Clear();
        ZInput.m_keysDown.Clear();
        ZInput.m_gamepadActive = false;
        Utils.m_saveDataPath = "";
        if (s_tempDir != null) Directory.Delete(s_tempDir, true);
        s_tempDir = null;
    }

    // The game process's command line, which the mod reads through Environment.GetCommandLineArgs.
    static void SetCommandLine(string[] args)
    {
        FieldInfo f = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static);
        f.SetValue(null, new[] { s_processArgs[0] }.Concat(args).ToArray());
    }
}
