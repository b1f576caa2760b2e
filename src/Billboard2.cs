/*
 * Sets the object's forward to the main camera's forward each LateUpdate, caching the transform
 * per instance and retrying the lookup every frame until a main camera exists.
 */
using UnityEngine;

public class Billboard2 : MonoBehaviour
{
    private Transform _mainCamera;

    private void Start()
    {
        if (_mainCamera == null && Camera.main != null)
        {
            _mainCamera = Camera.main.transform;
        }
    }

    private void LateUpdate()
    {
        if (_mainCamera == null)
        {
            if (Camera.main == null) return;
            _mainCamera = Camera.main.transform;
        }

        transform.forward = _mainCamera.forward;
    }
}
