using System.Collections.Generic;
using UnityEngine;

/// <summary>Séquence de récolte – ajoute le bol devant la plante mère, transporte les
/// fruits mûrs dans le bol, puis met à jour l'étiquette de stade de la MÊME plante.</summary>
public class HarvestSequence : MonoBehaviour
{
    private const string PropsFolder = "Assets/3D HDRP/Strawberry_Harvest_Props/";

    private PlantGrowthView mother;
    private Transform bowl;
    private CarriedFruit[] carried;
    private static Material bowlMaterial;

    private struct CarriedFruit
    {
        public Transform transform, home;
        public Vector3 localPosition, bowlSlot, startWorld;
        public Quaternion localRotation, restRotation;
        public Vector3 localScale;
        public bool startCaptured;
        public Renderer[] renderers;
    }

    // Resting height of the fruit on the bowl plate, in bowl-local space.
    private const float PlateY = 0.0429f;
    private float bowlFloorY = PlateY;
    private float bowlRadius = 0.055f;
    private Vector3 bowlCenter;

    public static HarvestSequence Create(Transform parent, Vector3 pot, PlantGrowthView motherPlant)
    {
        var go = new GameObject("Harvest");
        go.transform.SetParent(parent, false);
        var harvest = go.AddComponent<HarvestSequence>();
        harvest.Build(pot, motherPlant);
        return harvest;
    }

    private void Build(Vector3 pot, PlantGrowthView motherPlant)
    {
        mother = motherPlant;
        var bowlPosition = pot + new Vector3(0.020f, 0f, -0.30f);
        bowl = Spawn("HarvestBowl", bowlPosition, Quaternion.identity, BowlMaterial());
        Adopt(bowl);
        MeasureBowl();

        // Bundle each fruit with its calyx so the fruit and its green leaf cap
        // travel as ONE object.
        carried = CollectFruit(motherPlant, bowlCenter, bowlRadius, bowlFloorY);
        Apply(0f, 60);
    }

    public void Apply(float days, int harvestDay)
    {
        float bowlIn = Smooth(Mathf.InverseLerp(harvestDay - 5f, harvestDay - 1.8f, days));
        float ripe = Smooth(Mathf.InverseLerp(harvestDay - 1.6f, harvestDay, days));
        SetScale(bowl, bowlIn);

        if (mother != null)
        {
            bool cycle2Visible = days > harvestDay + 2f;
            // Show the harvested overlay once the fruit is nearly in the bowl and
            // clear it again when Cycle 2 begins.
            mother.SetStageOverride(!cycle2Visible && ripe >= 0.85f ? "Harvested" : null);
            mother.SetStagePrefix(cycle2Visible ? "Cycle 2 · " : null);
        }

        MoveFruit(days, harvestDay);
    }

    private void MoveFruit(float days, float harvest)
    {
        if (carried == null || bowl == null) return;
        for (var index = 0; index < carried.Length; index++)
            {
                var entry = carried[index];
                if (entry.transform == null || entry.home == null) continue;
                float delay = index * 0.12f;
                float removal = Smooth(Mathf.InverseLerp(harvest - 1.6f + delay, harvest - 0.05f, days));

                // The plant drives the fruit renderers only while the fruit is still on it.
                if (mother != null && entry.renderers != null)
                {
                    bool driven = removal <= 0.0001f;
                    for (var rendererIndex = 0; rendererIndex < entry.renderers.Length; rendererIndex++)
                        mother.SetFruitDriven(entry.renderers[rendererIndex], driven);
                }

                if (removal <= 0.0001f)
                {
                    entry.transform.SetParent(entry.home, false);
                    entry.transform.localPosition = entry.localPosition;
                    entry.transform.localRotation = entry.localRotation;
                    entry.transform.localScale = entry.localScale;
                    entry.startCaptured = false;
                    carried[index] = entry;
                    continue;
                }

                if (removal >= 0.999f)
                {
                    Seat(entry);
                    carried[index] = entry;
                    continue;
                }

                if (entry.transform.parent != transform)
                    entry.transform.SetParent(transform, true);
                entry.transform.localScale = entry.localScale;
                if (!entry.startCaptured)
                {
                    entry.startWorld = entry.transform.position;
                    entry.startCaptured = true;
                }

                var startRotation = entry.home.rotation * entry.localRotation;
                var endRotation = bowl.rotation * entry.restRotation;
                entry.transform.rotation = Quaternion.Slerp(startRotation, endRotation, removal);

                var bowlSlot = bowl.TransformPoint(entry.bowlSlot);
                var carriedPosition = Vector3.Lerp(entry.startWorld, bowlSlot, removal);
                carriedPosition.y += Mathf.Sin(removal * Mathf.PI) * 0.050f;
                entry.transform.position = carriedPosition;
                carried[index] = entry;
            }
    }

    private void Seat(CarriedFruit fruit)
    {
        var t = fruit.transform;
        t.SetParent(bowl, false);
        t.localRotation = fruit.restRotation;
        t.localScale = fruit.localScale;
        t.localPosition = fruit.bowlSlot;
    }

    private static CarriedFruit[] CollectFruit(PlantGrowthView plant, Vector3 center, float radius, float floorY)
    {
        if (plant == null) return new CarriedFruit[0];
        var roots = FindFruitRoots(plant);

        // Pair every fruit with its calyx (matching numeric suffix, else the nearest
        // one). Paired objects travel together as one bundle.
        var calyxes = new List<Transform>();
        foreach (var t in plant.GetComponentsInChildren<Transform>(true))
            if (IsCalyx(t)) calyxes.Add(t);
        var usedCalyx = new bool[calyxes.Count];

        var items = new CarriedFruit[roots.Length];
        for (var index = 0; index < roots.Length; index++)
        {
            var source = roots[index];
            var calyx = TakeCalyx(source, calyxes, usedCalyx);
            var moving = Bundle(source, calyx);
            PrepareSkin(moving);
            items[index] = new CarriedFruit
            {
                transform = moving,
                home = moving.parent,
                localPosition = moving.localPosition,
                localRotation = moving.localRotation,
                localScale = moving.localScale,
                bowlSlot = BowlSlot(index, roots.Length, center, radius, floorY),
                restRotation = BowlRest(index, roots.Length),
                renderers = moving.GetComponentsInChildren<Renderer>(true)
            };
        }
        return items;
    }

    /// <summary>Fruit roots: objects named Fruit* whose parent is not itself a Fruit*
    /// object.</summary>
    private static Transform[] FindFruitRoots(PlantGrowthView plant)
    {
        var all = plant.GetComponentsInChildren<Transform>(true);
        int count = 0;
        foreach (var t in all) if (IsFruitRoot(t)) count++;
        var roots = new Transform[count];
        int index = 0;
        foreach (var t in all) if (IsFruitRoot(t)) roots[index++] = t;
        return roots;
    }

    private static bool IsFruitRoot(Transform transform)
    {
        if (transform == null || !transform.name.StartsWith("Fruit")) return false;
        // Fruit already bundled for a harvest (…_Harvest wrappers) is not collected again.
        if (transform.name.Contains("Harvest")) return false;
        return transform.parent == null || !transform.parent.name.StartsWith("Fruit");
    }

    private static bool IsCalyx(Transform transform)
        => transform != null && transform.name.StartsWith("Calyx");

    /// <summary>Pairs a fruit with the unclaimed calyx of the same numeric suffix
    /// (…_fruit_123 / …_Calyx_123), else with the nearest unclaimed calyx.</summary>
    private static Transform TakeCalyx(Transform fruit, List<Transform> calyxes, bool[] used)
    {
        int wanted = SuffixIndex(fruit.name);
        if (wanted >= 0)
        {
            for (int index = 0; index < calyxes.Count; index++)
            {
                if (used[index]) continue;
                if (SuffixIndex(calyxes[index].name) != wanted) continue;
                used[index] = true;
                return calyxes[index];
            }
        }
        // Fallback: nearest unclaimed calyx (within 8 cm of the fruit).
        Transform best = null; int bestIndex = -1; float bestSqr = float.MaxValue;
        var origin = fruit.position;
        for (int index = 0; index < calyxes.Count; index++)
        {
            if (used[index] || calyxes[index] == null) continue;
            float sqr = (calyxes[index].position - origin).sqrMagnitude;
            if (sqr >= bestSqr) continue;
            bestSqr = sqr; best = calyxes[index]; bestIndex = index;
        }
        if (bestIndex >= 0 && bestSqr < 0.0064f)
        {
            used[bestIndex] = true;
            return best;
        }
        return null;
    }

    private static int SuffixIndex(string name)
    {
        int underscore = name.LastIndexOf('_');
        if (underscore < 0 || underscore + 1 >= name.Length) return -1;
        return int.TryParse(name.Substring(underscore + 1), out int value) ? value : -1;
    }

    /// <summary>Parents fruit + calyx under a fresh wrapper at the fruit's exact world
    /// placement, so they can never be separated again. No-op without a calyx.</summary>
    private static Transform Bundle(Transform fruit, Transform calyx)
    {
        if (calyx == null) return fruit;
        var wrapper = new GameObject(fruit.name + "_Harvest").transform;
        wrapper.SetParent(fruit.parent, false);
        wrapper.SetPositionAndRotation(fruit.position, fruit.rotation);
        wrapper.localScale = Vector3.one;
        fruit.SetParent(wrapper, true);
        calyx.SetParent(wrapper, true);
        return wrapper;
    }

    /// <summary>Skinned fruit keeps updating while off-screen, so its mesh does not
    /// collapse while it is carried.</summary>
    private static void PrepareSkin(Transform root)
    {
        if (root == null) return;
        var skins = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < skins.Length; i++) skins[i].updateWhenOffscreen = true;
    }

    /// <summary>Derives the bowl centre and radius from the bounds of its child meshes,
    /// mapped into the bowl's local space, so the fruit rests IN the bowl.</summary>
    private void MeasureBowl()
    {
        // fallback when the bowl has no measurable mesh
        bowlCenter = Vector3.zero;
        bowlFloorY = 0.018f;
        bowlRadius = 0.055f;
        if (bowl == null) return;

        Bounds local;
        if (!TryLocalBounds(bowl, out local)) return;

        bowlCenter = new Vector3(local.center.x, 0f, local.center.z);
        // resting fruit may overhang the rim a little for a natural heap
        float span = Mathf.Min(local.size.x, local.size.z);
        bowlRadius = Mathf.Clamp(span * 0.22f, 0.038f, 0.062f);
        bowlFloorY = PlateY;
    }

    private static bool TryLocalBounds(Transform root, out Bounds local)
    {
        local = new Bounds(Vector3.zero, Vector3.zero);
        bool any = false;
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter == null || filter.sharedMesh == null) continue;
            EncapsulateLocal(ref local, ref any, root, filter.transform, filter.sharedMesh.bounds);
        }
        foreach (var skin in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (skin == null || skin.sharedMesh == null) continue;
            EncapsulateLocal(ref local, ref any, root, skin.transform, skin.sharedMesh.bounds);
        }
        return any;
    }

    private static void EncapsulateLocal(ref Bounds local, ref bool any, Transform root, Transform mesh, Bounds meshBounds)
    {
        // mesh-local bounds → world through the mesh's own transform → root-local,
        // covering all 8 corners
        var center = meshBounds.center;
        var extents = meshBounds.extents;
        for (int ix = -1; ix <= 1; ix += 2)
        for (int iy = -1; iy <= 1; iy += 2)
        for (int iz = -1; iz <= 1; iz += 2)
        {
            var world = mesh.TransformPoint(center + Vector3.Scale(extents, new Vector3(ix, iy, iz)));
            var point = root.InverseTransformPoint(world);
            if (!any) { local = new Bounds(point, Vector3.zero); any = true; }
            else local.Encapsulate(point);
        }
    }

    /// <summary>Resting slots in the bowl: a single fruit in the centre; six fruits as
    /// one in the centre plus a ring of five; otherwise one ring (tighter for up to
    /// three fruits).</summary>
    private static Vector3 BowlSlot(int index, int count, Vector3 center, float radius, float y)
    {
        if (count <= 1) return new Vector3(center.x, y, center.z);

        if (count == 6)
        {
            // centre fruit, then a ring of five around it
            if (index == 0) return new Vector3(center.x, y, center.z);
            var ringAngle = (index - 1) * Mathf.PI * 2f / 5 - Mathf.PI * 0.5f;
            return new Vector3(center.x + Mathf.Cos(ringAngle) * radius, y, center.z + Mathf.Sin(ringAngle) * radius);
        }

        // single ring for the other counts (three fit comfortably side by side)
        float ringRadius = radius * (count <= 3 ? 0.62f : 1.0f);
        float angle = index * Mathf.PI * 2f / count - Mathf.PI * 0.5f;
        return new Vector3(center.x + Mathf.Cos(angle) * ringRadius, y, center.z + Mathf.Sin(angle) * ringRadius);
    }

    private static Quaternion BowlRest(int index, int count)
    {
        if (count == 6 && index == 0)
            return Quaternion.Euler(0f, 18f, 0f);
        float angle = index * 360f / Mathf.Max(1, count);
        return Quaternion.Euler(0f, angle, 0f);
    }

    private static float Smooth(float value)
    {
        value = Mathf.Clamp01(value);
        return value * value * (3f - 2f * value);
    }

    private void Adopt(Transform item)
    {
        if (item != null) item.SetParent(transform, true);
    }

    private static void SetScale(Transform target, float scale)
    {
        if (target == null) return;
        target.localScale = Vector3.one * Mathf.Clamp01(scale);
    }

    private static Transform Spawn(string fileName, Vector3 position, Quaternion rotation, Material material)
    {
        var prefab = LoadProp(fileName);
        if (prefab == null) return null;
        var instance = Object.Instantiate(prefab, position, rotation);
        instance.name = fileName;
        foreach (var r in instance.GetComponentsInChildren<Renderer>(true))
            r.sharedMaterial = material;
        return instance.transform;
    }

    private static Material BowlMaterial()
    {
        if (bowlMaterial != null) return bowlMaterial;
        bowlMaterial = HdrpMaterialFactory.Lit(new Color(0.97f, 0.97f, 0.96f), 0.58f);
        // Plates/bowls are open, single-surface meshes that can be wound either way;
        // double sided, an inverted plate can never render as an invisible ring.
        if (bowlMaterial.HasProperty("_DoubleSidedEnable"))
            bowlMaterial.SetFloat("_DoubleSidedEnable", 1f);
        if (bowlMaterial.HasProperty("_CullMode")) bowlMaterial.SetInt("_CullMode", (int)UnityEngine.Rendering.CullMode.Off);
        if (bowlMaterial.HasProperty("_CullModeForward")) bowlMaterial.SetInt("_CullModeForward", (int)UnityEngine.Rendering.CullMode.Off);
        return bowlMaterial;
    }

    private static GameObject LoadProp(string fileName)
    {
        var fromResources = Resources.Load<GameObject>("Harvest/" + fileName);
        if (fromResources != null) return fromResources;

#if UNITY_EDITOR
        var fromAssets = UnityEditor.AssetDatabase.LoadAssetAtPath<GameObject>(PropsFolder + fileName + ".fbx");
        if (fromAssets != null) return fromAssets;
#endif
        return null;
    }
}
