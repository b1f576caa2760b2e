/*
 * Unity component carrying a unit's analytics identity and classification as plain data fields,
 * with no behaviour of its own.
 */
using UnityEngine;

public class BattleAnalyticsIdentity : MonoBehaviour
{
    [Header("Analytics Identity")]
    public string analyticsId;
    public string displayName;
    public string team;
    public string unitType;
    public string archetype;
    public string spawnReason;
    public int waveId;
    public int battleNumber;

    [Header("Classification")]
    public bool isPortal;
    public bool isTurret;
    public bool isHero;
    /// <summary>
    /// Unity does not serialize this field, so it stays out of the inspector and starts at zero on
    /// instantiated copies.
    /// </summary>
    [System.NonSerialized] public float spawnedAtRealtime;
}
