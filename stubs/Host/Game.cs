/*
 * Stand-in for the game's own types (GameCore.HotUpdate), which can't be had here: singletons,
 * settings, config tables and the attribute names and kinds the plug-in reads. Fields marked
 * "stand-in" hold data the real game keeps elsewhere.
 */
namespace GameCore.HotUpdate
{
    public class BaseSingleton<T> : Il2CppSystem.Object where T : BaseSingleton<T>, new()
    {
        private static T _instance;

        public static bool IsInstanceCreated => _instance != null;

        /// <summary>The singleton, created on first use.</summary>
        public static T Instance => _instance ??= new T();
    }

    public sealed class SettingManager : BaseSingleton<SettingManager>
    {
        /// <summary>Stand-in: the language the player picked.</summary>
        public bool Chinese;

        public bool IsChinese() => Chinese;
    }

    public sealed class ConfigManager : BaseSingleton<ConfigManager>
    {
        public Il2CppSystem.Collections.Generic.Dictionary<int, Config_Furniture> _Config_Furniture_Dict = new();
        public Il2CppSystem.Collections.Generic.Dictionary<int, Config_FurnitureFunc> _Config_FurnitureFunc_Dict = new();
    }

    public sealed class Config_Furniture : Il2CppSystem.Object
    {
        public int SlotType;
        /// <summary>The ids of the furniture's functions, in config order.</summary>
        public Il2CppSystem.Collections.Generic.List<int> FurnitureFunc = new();
    }

    public sealed class Config_FurnitureFunc : Il2CppSystem.Object
    {
        public int ID;
        public int RecommendWeight;
        public string PreviewAttrDelta;
        /// <summary>Stand-in: what the function's end-of-use reward pays.</summary>
        public AttrName RewardAttr;
        public float RewardValue;
    }

    public sealed class Config_Item : Il2CppSystem.Object
    {
        public int ID;
        public int TargetFurnitureID;
        /// <summary>Stand-in: the preview the crafting table shows for this product.</summary>
        public string ProductAttrDelta;
    }

    public sealed class Config_Action : Il2CppSystem.Object
    {
        public int ID;
        /// <summary>How long the action lasts; below zero it lasts until stopped.</summary>
        public float During;
    }

    public enum AttrName
    {
        None,
        Satiety,
        Spirit,
        energe,
        vitality,
        MaxSatiety,
        MaxSpirit,
        MaxEnerge,
        MaxVitality,
        SatietyAddCost,
        SatietyDelCost,
        SpiritAddCost,
        SpiritDelCost,
        EnergeAddCost,
        EnergeDelCost,
        VitalityAddCost,
        VitalityDelCost,
    }

    public enum EffectArgsType
    {
        None,
        Cost,
        Success,
    }

    public enum VitalityChangeSourceType
    {
        None,
        Skill,
        SkillCost,
    }

    public static class GameKey
    {
        /// <summary>What a ratio attribute's value is divided by.</summary>
        public static float Attr_ScalingRatio = 100f;
    }
}
