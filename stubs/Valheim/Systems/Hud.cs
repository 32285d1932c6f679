// Stand-in for Valheim's player-facing systems: Localization, Minimap, Chat, Talker, Terminal and Console, MessageHud,
// GameCamera, Hoverable, Interactable and HoverText. What a player would see goes to stdout as one line each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

// Words by key; "$key" in a text is its translation, "[key]" when there is none.
public class Localization
{
    private static Localization s_instance;
    private static readonly Regex s_word = new Regex(@"\$([A-Za-z_][A-Za-z0-9_]*)");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance => s_instance ??= new Localization();

    private Localization() => SetupLanguage(m_language);

    public string GetSelectedLanguage() => m_language;

    // The game's English words for the keys and the vanilla content here.
    private const string VanillaWords = "KEY_Use=E|KEY_AltPlace=Left Shift|enemy_deer=Deer|enemy_greydwarf=Greydwarf|hud_tame=Tame|"
        + "inventory_full=Inventory full|inventory_pickup=Pick up|item_barley=Barley|item_beechseeds=Beech seeds|item_birchseeds=Birch seeds|"
        + "item_bronze=Bronze|item_carrot=Carrot|item_carrotseeds=Carrot seeds|item_crafter=Crafter|item_cultivator=Cultivator|"
        + "item_dandelion=Dandelion|item_deerhide=Deer hide|item_elderbark=Ancient bark|item_finewood=Fine wood|item_fircone=Fir cone|"
        + "item_hammer=Hammer|item_hoe=Hoe|item_iron=Iron|item_oakseeds=Acorn|item_pinecone=Pine cone|item_quality=Quality|item_resin=Resin|"
        + "item_silver=Silver|item_stone=Stone|item_turnip=Turnip|item_turnipseeds=Turnip seeds|item_weight=Weight|item_wood=Wood|"
        + "item_ymirremains=Ymir flesh|msg_inuse=Already in use|msg_invalidplacement=Invalid placement|msg_missingrequirement=Missing requirement|"
        + "msg_needcultivated=Needs cultivated ground|msg_needspace=Needs more space|msg_newpiece=New piece|msg_newrecipe=New recipe|"
        + "msg_nobuildzone=A mystical force blocks building here|msg_privatezone=Private zone|msg_wrongbiome=Wrong biome|"
        + "piece_chestbarrel=Barrel|piece_chestwood=Chest|piece_container_empty=Empty|piece_container_open=Open|piece_cultivate=Cultivate|"
        + "piece_pavedroad=Paved road|piece_toofar=Too far|piece_use=Use|piece_woodwall=Wood wall|piece_workbench=Workbench|prop_beech=Beech|"
        + "prop_beech_sapling=Beech sapling|prop_birch=Birch|prop_birch_sapling=Birch sapling|prop_fir=Fir|prop_fir_sapling=Fir sapling|"
        + "prop_oak=Oak|prop_oak_sapling=Oak sapling|prop_pine=Pine|prop_pine_sapling=Pine sapling|prop_tree=Tree|prop_treestump=Stump";

    // Loads the language's words: the game's own, which mods add to.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        // Only the name is recorded. Any language loads the same fixed English list and returns
        // true, unlike Valheim, which loads the chosen language's own words.
        m_language = language;
        foreach (string[] word in VanillaWords.Split('|').Select(entry => entry.Split('=')))
        {
            AddWord(word[0], word[1]);
        }
        return true;
    }

    public void AddWord(string key, string text) => m_translations[key] = text;
    public bool TryTranslate(string word, out string translated) => m_translations.TryGetValue(word, out translated);
    public string Translate(string word) => TryTranslate(word, out string translated) ? translated : "[" + word + "]";

    public string Localize(string text) => text == null ? "" : s_word.Replace(text, match => Translate(match.Groups[1].Value));

    // "$1", "$2", ... take the words, localized too.
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++)
        {
            result = result.Replace("$" + (i + 1), Localize(words[i]));
        }
        return result;
    }
}

// The map: generated at its first frame, pins with an icon per pin type.
public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public bool[] m_visibleIconTypes;
    public bool m_hasGenerated;
    public bool m_pinUpdateRequired;
    public List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        instance = this;
        PinType[] types = (PinType[])Enum.GetValues(typeof(PinType));
        m_visibleIconTypes = types.Select(type => true).ToArray();
        Texture2D blank = new Texture2D(32, 32);
        m_icons = types.Select(type => new SpriteData { m_name = type, m_icon = Sprite.Create(blank, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) }).ToList();
    }

    // The flat world's map needs no drawing.
    private void Start() => m_hasGenerated = true;

    private void Update() => m_pinUpdateRequired = false;

    public Sprite GetSprite(PinType type) => m_icons.FirstOrDefault(icon => icon.m_name == type)?.m_icon;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_icon = GetSprite(type) };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }
}

public class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping
    }
}

// Chat: NPC text over objects and players' messages and pings, each shown as a line on stdout:
// "[npc] <topic>: <text>", "[ping] <name> at <x> <y> <z>", "[chat] <name>: <text>".
public class Chat : MonoBehaviour
{
    public class NpcText
    {
        public GameObject m_go;
        public Vector3 m_offset;
        public float m_cullDistance;
        public float m_ttl;
        public string m_topic;
        public string m_text;
        public bool m_large;
    }

    public class WorldTextInstance
    {
        public UserInfo m_userInfo;
        public long m_talkerID;
        public Vector3 m_position;
        public Talker.Type m_type;
        public string m_name;
        public string m_text;
        public float m_timer;
    }

    public static Chat instance;
    public float m_worldTextTTL = 5f;
    public List<NpcText> m_npcTexts = new List<NpcText>();
    public List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance.Register<Vector3, int, UserInfo, string>("ChatMessage", RPC_ChatMessage);
    }

    private void Update()
    {
        m_npcTexts.RemoveAll(text => !text.m_go || (text.m_ttl -= Time.deltaTime) <= 0f);
        m_worldTexts.RemoveAll(text => (text.m_timer += Time.deltaTime) > m_worldTextTTL);
    }

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        ClearNpcText(talker);
        m_npcTexts.Add(new NpcText { m_go = talker, m_offset = offset, m_cullDistance = cullDistance, m_ttl = ttl, m_topic = topic, m_text = text, m_large = large });
        System.Console.WriteLine("[npc] " + Localization.instance.Localize(topic) + ": " + Localization.instance.Localize(text));
    }

    public void ClearNpcText(GameObject talker) => m_npcTexts.RemoveAll(text => text.m_go == talker);
    public NpcText FindNpcText(GameObject talker) => m_npcTexts.Find(text => text.m_go == talker);

    // A sender has one text of a type in the world at a time.
    public void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo userInfo, string text)
    {
        m_worldTexts.RemoveAll(world => world.m_talkerID == sender && world.m_type == (Talker.Type)type);
        m_worldTexts.Add(new WorldTextInstance { m_userInfo = userInfo, m_talkerID = sender, m_position = position, m_type = (Talker.Type)type, m_name = userInfo?.Name, m_text = text });
        System.Console.WriteLine((Talker.Type)type == Talker.Type.Ping
            ? string.Format("[ping] {0} at {1:0} {2:0} {3:0}", userInfo?.Name, position.x, position.y, position.z)
            : "[chat] " + userInfo?.Name + ": " + text);
    }
}

// The console's command table and the typed lines; cheat commands need `devcommands`.
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    // Registers itself in the command table.
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command.ToLower();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            commands[Command] = this;
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false) => skipAllowedCheck || !IsCheat || context.IsCheatsEnabled();
        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    public List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake() => InitTerminal();

    // The game's own commands.
    public static void InitTerminal()
    {
        // Registers just devcommands, nocost and help, where Valheim's terminal registers its full
        // command set. The guard stops a second terminal's Awake from registering them again.
        if (commands.ContainsKey("devcommands"))
        {
            return;
        }
        new ConsoleCommand("devcommands", "enables cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("nocost", "build and craft without costs", args =>
        {
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.ToggleNoPlacementCost();
            }
        }, isCheat: true);
        new ConsoleCommand("help", "shows a list of console commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values.Where(command => !command.IsSecret).OrderBy(command => command.Command))
            {
                args.Context.AddString(command.Command + " - " + command.Description);
            }
        });
    }

    public bool IsCheatsEnabled() => m_cheat && ZNet.instance && ZNet.instance.IsServer();

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0)
        {
            return;
        }
        if (!commands.TryGetValue(args[0].ToLower(), out ConsoleCommand command))
        {
            if (!silentFail)
            {
                AddString("'" + args[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
            }
        }
        else if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail)
            {
                AddString("'" + args[0] + "' is not valid in the current context.");
            }
        }
        else
        {
            command.RunAction(args);
        }
    }
}

public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    public void Print(string text) => AddString(text);
}

// Messages to the player: "[center] <text>" or "[message] <text>" on stdout.
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;
    public TMP_Text m_messageCenterText;

    private void Awake()
    {
        instance = this;
        GameObject text = new GameObject("CenterText");
        text.transform.SetParent(transform, false);
        m_messageCenterText = text.AddComponent<TextMeshProUGUI>();
        m_messageCenterText.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        m_messageCenterText.font.name = "Valheim-AveriaSerifLibre";
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        if (type == MessageType.Center)
        {
            m_messageCenterText.text = text;
        }
        System.Console.WriteLine((type == MessageType.Center ? "[center] " : "[message] ") + text);
    }
}

// The camera at the local player's head, looking ahead and down (its forward ray meets the ground about
// 3 m ahead), or at the point given to Aim.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_camera;
    public float m_height = 1.8f;
    public float m_pitch = 30f;
    private Vector3? m_aim;

    private void Awake()
    {
        instance = this;
        m_camera = gameObject.AddComponent<Camera>();
    }

    private void LateUpdate() => Follow();

    public void Aim(Vector3 point)
    {
        m_aim = point;
        Follow();
    }

    public void ClearAim() => m_aim = null;

    public void Follow()
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            return;
        }
        transform.position = player.transform.position + Vector3.up * m_height;
        transform.rotation = m_aim.HasValue ? Quaternion.LookRotation(m_aim.Value - transform.position)
            : Quaternion.Euler(m_pitch, player.transform.eulerAngles.y, 0f);
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// A plain hover text on an object.
public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_text);

    public string GetHoverName() => Localization.instance.Localize(m_text);
}
