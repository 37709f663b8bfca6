using UnityEngine;

/// <summary>
/// Frames the comparison table from the front, so both plants are in view.
/// </summary>
public class InspectionCamera : MonoBehaviour
{
    // Both pots (x = ±0.5, radius about 0.12) from the saucers at 0.104 up to the grown plants at
    // about 0.36 above them.
    private static readonly Vector3 Focus = new Vector3(0f, 0.104f + 0.18f, 0f);
    private const float HalfWidth = 0.64f;
    private const float HalfHeight = 0.2f;
    private const float Margin = 1.15f;
    private const float Pitch = 16f;

    private Camera view;

    public static InspectionCamera Attach(Camera camera)
    {
        var orbit = camera.GetComponent<InspectionCamera>();
        if (orbit == null) orbit = camera.gameObject.AddComponent<InspectionCamera>();
        orbit.view = camera;
        return orbit;
    }

    /// <summary>Steps back from the -z side until both halves of the table fit the field of view.</summary>
    public void FrameBoth()
    {
        float vertical = Mathf.Tan(view.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float horizontal = vertical * view.aspect;
        float distance = Mathf.Max(HalfHeight / vertical, HalfWidth / horizontal) * Margin + 0.12f;
        transform.position = Focus + Quaternion.Euler(Pitch, 0f, 0f) * (Vector3.back * distance);
        transform.LookAt(Focus);
    }
}
