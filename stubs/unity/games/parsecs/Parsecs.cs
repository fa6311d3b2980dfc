// Stand-in for 60 Parsecs' (and 60 Seconds') Assembly-CSharp-firstpass: supplies, resources and the
// crew, behind the members that the SackTrainer runner reads, writes, invokes and patches, and a
// Level that the stand-in host loads as the game's scene.
using System.Collections.Generic;
using System.Linq;
using RG.Parsecs.Survival;
using UnityEngine;

namespace RG.Parsecs.Survival
{
    public class EndOfDayManager : MonoBehaviour { }

    public class ItemRuntimeData
    {
        public float Amount { get; set; }
    }

    public class Item
    {
        public ItemRuntimeData RuntimeData { get; } = new ItemRuntimeData();

        public void Add(float amount) => RuntimeData.Amount += amount;
    }

    public class GameResource
    {
        public string Id;
    }

    public class GameResourceEntry
    {
        public GameResource Resource;
        public int Amount;
    }

    public class PlayerResources
    {
        private readonly Dictionary<string, GameResourceEntry> entries = new[] { "resource_chemical", "resource_mineral", "resource_power" }
            .ToDictionary(id => id, id => new GameResourceEntry { Resource = new GameResource { Id = id }, Amount = 8 });

        public GameResourceEntry GetGameResourceById(string id) => entries.TryGetValue(id, out GameResourceEntry entry) ? entry : null;
        public void AddResource(GameResource resource, int amount) => entries[resource.Id].Amount += amount;
    }

    public class ItemManager : MonoBehaviour
    {
        private readonly Dictionary<string, Item> items = new Dictionary<string, Item>();
        private readonly PlayerResources resources = new PlayerResources();

        private void Awake()
        {
            items["item_food"] = new Item();
            items["item_water"] = new Item();
            items["item_medkit"] = new Item();
            items["item_food"].Add(12.5f);
            items["item_water"].Add(6f);
            items["item_medkit"].Add(2f);
        }

        public Item GetItem(string id) => items.TryGetValue(id, out Item item) ? item : null;
        public PlayerResources GetPlayerResources() => resources;
    }

    public class CharacterStatus
    {
        public bool IsDead { get; set; }
        public bool EndsGameIfCaptainHasIt { get; set; }
    }

    public class RuntimeCharacterData
    {
        public bool IsCaptain { get; set; }
        public bool Alive { get; private set; } = true;

        public void AddStatus(CharacterStatus status)
        {
            if (status.IsDead || IsCaptain && status.EndsGameIfCaptainHasIt) Alive = false;
        }
    }

    public class CharacterList
    {
        internal readonly List<RuntimeCharacterData> Characters = new List<RuntimeCharacterData>();

        public int GetLiveCharactersCount() => Characters.Count(character => character.Alive);
    }

    public class CharacterManager : MonoBehaviour
    {
        internal readonly CharacterList Crew = new CharacterList();

        public CharacterList GetCharacterList() => Crew;
    }
}

public static class Level
{
    private static CharacterManager crew;
    private static ItemManager items;
    private static int events;

    public static void Load()
    {
        new GameObject().AddComponent<EndOfDayManager>();
        items = new GameObject().AddComponent<ItemManager>();
        crew = new GameObject().AddComponent<CharacterManager>();
        crew.Crew.Characters.Add(new RuntimeCharacterData { IsCaptain = true });
        for (int index = 0; index < 3; index++) crew.Crew.Characters.Add(new RuntimeCharacterData());
    }

    /// <summary>
    /// "radiation" gives a crew member a deadly status; "mutiny" gives the captain one that ends the
    /// game.
    /// </summary>
    public static void Event(string name)
    {
        events++;
        if (name == "radiation") crew.Crew.Characters[1].AddStatus(new CharacterStatus { IsDead = true });
        if (name == "mutiny") crew.Crew.Characters[0].AddStatus(new CharacterStatus { EndsGameIfCaptainHasIt = true });
    }

    public static string State() =>
        "medkits=" + items.GetItem("item_medkit").RuntimeData.Amount + " alive=" + crew.Crew.GetLiveCharactersCount() + " events=" + events;
}
