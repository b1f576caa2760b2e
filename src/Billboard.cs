/*
 * Each frame after movement, turns the object to match the main camera's facing, using one camera
 * reference cached in a static field shared by every instance.
 */
using UnityEngine;

public class Billboard : MonoBehaviour
{
    private static Camera cam;

    void Start()
    {
        if (cam == null)
        {
            cam = Camera.main;
        }
    }

    void LateUpdate()
    {
        if (cam == null)
        {
            return;
        }

        transform.LookAt(
            transform.position +
            cam.transform.rotation * Vector3.forward,
            cam.transform.rotation * Vector3.up
        );
    }
}
