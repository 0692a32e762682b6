using System;
using UnityEngine;

/// <summary>
/// One ship as the menus show it: its name, pictures and ratings, each rating a number of gauge dots;
/// and the ship the race spawns, with the model a ghost of it shows.
/// </summary>
[Serializable]
public class ShipDefinition
{
    public string name;
    public Sprite icon;
    public Sprite preview;
    public int speed;
    public int accel;
    public int body;
    public int grip;
    public ShipBehavior shipPrefab;
    public ShipAnimator shipAnimatorPrefab;
}
