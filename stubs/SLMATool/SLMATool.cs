// Stand-in for the SLMATool modding library: makes factions and units in the game's content database.
using Landfall.TABS;
using UnityEngine;

public static class SLMATool
{
    public static Faction CreateFaction(string name, UnitBlueprint[] units, Sprite icon, int index)
    {
        var faction = ScriptableObject.CreateInstance<Faction>();
        faction.name = faction.Name = name; faction.index = index;
        faction.Entity = new DatabaseEntity { GUID = new DatabaseID(index), m_spriteIcon = icon };
        if (units != null) faction.Units.AddRange(units);
        DM.ContentDatabase.Instance().LandfallContentDatabase.Factions[faction.Entity.GUID] = faction;
        return faction;
    }

    // A copy of the template (same base prefab) under a fresh id, registered and added to the faction.
    public static UnitBlueprint CreateUnit(string name, UnitBlueprint template, Faction faction, Sprite icon)
    {
        var content = DM.ContentDatabase.Instance().LandfallContentDatabase;
        var unit = Object.Instantiate(template);
        unit.name = unit.Name = name;
        unit.Entity = new DatabaseEntity { GUID = content.FreeID(), m_spriteIcon = icon };
        content.Blueprints[unit.Entity.GUID] = unit;
        if (faction != null) faction.Units.Add(unit);
        return unit;
    }
}
