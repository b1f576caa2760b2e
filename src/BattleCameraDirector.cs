using System.Collections;
using UnityEngine;

/// <summary>
/// Turns the main camera toward a unit during a special move and, when the time is up, puts it
/// back at the rotation it had before.
/// </summary>
public class BattleCameraDirector : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so if several instances exist, the last one to wake wins.
    /// </summary>
    public static BattleCameraDirector Instance;

    [Header("Special Move Focus")]
    public float specialMoveFocusTime = 2.5f;
    [Tooltip("Height above the target's pivot that the camera looks at.")]
    public float focusHeight = 1.5f;
    public float turnSpeed = 8f;

    private Transform focusedCamera;
    private Quaternion homeRotation;
    private Coroutine focusRoutine;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// A focus that arrives while another runs replaces it and restarts the time; the camera still
    /// returns to the rotation it had before the first one.
    /// </summary>
    public void ForceFocus(Transform target, float duration)
    {
        if (focusRoutine != null)
        {
            StopCoroutine(focusRoutine);
        }
        else
        {
            if (Camera.main == null)
                return;

            focusedCamera = Camera.main.transform;
            homeRotation = focusedCamera.rotation;
        }

        focusRoutine = StartCoroutine(Focus(target, duration));
    }

    private IEnumerator Focus(Transform target, float duration)
    {
        float timer = 0f;

        // A target destroyed during the focus ends it early.
        while (timer < duration && target != null)
        {
            timer += Time.deltaTime;

            Vector3 direction = target.position + Vector3.up * focusHeight - focusedCamera.position;

            focusedCamera.rotation = Quaternion.Slerp(
                focusedCamera.rotation,
                Quaternion.LookRotation(direction),
                Time.deltaTime * turnSpeed
            );

            yield return null;
        }

        focusedCamera.rotation = homeRotation;
        focusRoutine = null;
    }
}
