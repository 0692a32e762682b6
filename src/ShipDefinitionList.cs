using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The ships a pilot can choose, in menu order.
/// </summary>
public class ShipDefinitionList : ScriptableObject
{
    [SerializeField] private List<ShipDefinition> m_ships = new List<ShipDefinition>();

    public int Count
    {
        get { return m_ships.Count; }
    }

    public ShipDefinition this[int index]
    {
        get { return m_ships[index]; }
    }
}
