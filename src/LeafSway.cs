using UnityEngine;

/// <summary>
/// A gentle sway about the rotation the part had when configured, each part out of step with its
/// neighbours.
/// </summary>
public class LeafSway : MonoBehaviour
{
    private float amount;
    private float speed;
    private float phase;
    private Quaternion rest = Quaternion.identity;
    private bool configured;

    /// <param name="amount">Degrees either way.</param>
    /// <param name="speed">Cycles per second.</param>
    public void Configure(float amount, float speed)
    {
        this.amount = amount;
        this.speed = speed;
        rest = transform.localRotation;
        var position = transform.position;
        phase = position.x * 17.3f + position.z * 11.9f + transform.GetSiblingIndex() * 1.7f;
        configured = true;
    }

    private void Update()
    {
        if (!configured) return;
        float angle = Time.time * speed * Mathf.PI * 2f + phase;
        // 0.8² + 0.6² = 1, so the combined tilt never passes the amount.
        var sway = Quaternion.Euler(Mathf.Sin(angle) * amount * 0.8f, 0f, Mathf.Cos(angle * 0.73f) * amount * 0.6f);
        // Applied on top of the rest rotation, so it never builds up from frame to frame.
        transform.localRotation = rest * sway;
    }
}
