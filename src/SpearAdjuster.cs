/*
 * Eases the spear's local position and rotation toward one of three stored poses: default, swipe
 * or extended stab. The Set methods only change the target, and Update moves the transform a
 * little toward it every frame.
 */
using UnityEngine;

public class SpearAdjuster : MonoBehaviour
{
    [Header("Default / Running")]
    public Vector3 defaultLocalPosition;
    public Vector3 defaultLocalRotation;

    [Header("Swipe Adjustment")]
    public Vector3 swipeLocalPosition;
    public Vector3 swipeLocalRotation;

    [Header("Extended Stab Adjustment")]
    public Vector3 extendedStabLocalPosition;
    public Vector3 extendedStabLocalRotation;

    [Header("Smoothing")]
    public float adjustSpeed = 15f;

    Vector3 targetPosition;
    Quaternion targetRotation;

    void Start()
    {
        // Start overwrites the inspector default with the pose the spear has at that moment.
        defaultLocalPosition = transform.localPosition;
        defaultLocalRotation = transform.localEulerAngles;

        SetDefault();
    }

    void Update()
    {
        // Moves a fixed fraction of the remaining gap each frame: at 60 fps and a speed of 15 that
        // is 0.25 of the gap, and once deltaTime times speed reaches 1 the spear snaps to the
        // target.
        transform.localPosition = Vector3.Lerp(
            transform.localPosition,
            targetPosition,
            Time.deltaTime * adjustSpeed
        );

        transform.localRotation = Quaternion.Slerp(
            transform.localRotation,
            targetRotation,
            Time.deltaTime * adjustSpeed
        );
    }

    public void SetDefault()
    {
        targetPosition = defaultLocalPosition;
        targetRotation = Quaternion.Euler(defaultLocalRotation);
    }

    public void SetSwipe()
    {
        targetPosition = swipeLocalPosition;
        targetRotation = Quaternion.Euler(swipeLocalRotation);
    }

    public void SetExtendedStab()
    {
        targetPosition = extendedStabLocalPosition;
        targetRotation = Quaternion.Euler(extendedStabLocalRotation);
    }
}
