using UnityEngine;

/// <summary>
/// The room's one dimmer: the lab lamps, the sun key, the fill and the ceiling panels switch together.
/// </summary>
public class RoomLighting : MonoBehaviour
{
    private const float PanelNits = 600f;

    private Light[] lights;
    private MeshRenderer[] panels;
    private Material panelOn;
    private Material panelOff;

    public static RoomLighting Attach(GameObject host, Light[] lights, MeshRenderer[] panels)
    {
        var room = host.AddComponent<RoomLighting>();
        room.lights = lights ?? new Light[0];
        room.panels = panels ?? new MeshRenderer[0];
        room.panelOn = HdrpMaterialFactory.Emissive(new Color(0.97f, 0.97f, 0.95f), PanelNits);
        room.panelOff = HdrpMaterialFactory.Lit(new Color(0.62f, 0.63f, 0.61f), 0.1f);
        return room;
    }

    public void SetOn(bool on)
    {
        foreach (var light in lights)
            if (light != null) light.enabled = on;
        foreach (var panel in panels)
            if (panel != null) panel.sharedMaterial = on ? panelOn : panelOff;
    }
}
