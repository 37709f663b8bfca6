/*
 * Turns this object every frame after Update so it faces away from the main camera, keeping world
 * up.
 */
using UnityEngine;

public class Billboard : MonoBehaviour
{
    private void LateUpdate()
    {
        Camera camera = Camera.main;

        // With no camera tagged as the main camera there is nothing to face, so the rotation is
        // left as it was for this frame.
        if (camera == null)
        {
            return;
        }

        transform.rotation = Quaternion.LookRotation(transform.position - camera.transform.position, Vector3.up);
    }
}
