/*
 * Spawns a trail prefab as a child of swordTrailPoint when a swing starts and destroys it on stop,
 * keeping at most one trail alive.
 */
using UnityEngine;

public class SwordTrailController : MonoBehaviour
{
    [Header("References")]
    public Transform swordTrailPoint;
    public GameObject swordTrailPrefab;

    GameObject activeTrail;

    public void StartSwordTrail()
    {
        if (swordTrailPrefab == null || swordTrailPoint == null)
            return;

        // Remove old trail first
        if (activeTrail != null)
            Destroy(activeTrail);

        // Parenting to swordTrailPoint makes the trail follow the sword as it moves.
        activeTrail = Instantiate(
            swordTrailPrefab,
            swordTrailPoint.position,
            swordTrailPoint.rotation,
            swordTrailPoint
        );
    }

    public void StopSwordTrail()
    {
        if (activeTrail != null)
        {
            Destroy(activeTrail);
            activeTrail = null;
        }
    }
}
