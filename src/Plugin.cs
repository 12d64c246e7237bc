/*
 * Replaces the body of living lox and of Vile (Unbjorn) with a model read from a custom binary
 * file, and hides the original body renderers while the replacement is attached. ModelAsset.Load
 * parses materials, named groups with pivots, and skinned meshes, and Instantiate builds a
 * GameObject tree that shares those meshes and materials. Plugin binds settings, applies Harmony
 * patches and loads each model lazily through EnsureModel, remembering a failure so the file is
 * not read again. Attach puts a LoraxVisual on matching creatures, which re-applies offset, yaw,
 * scale and animation every LateUpdate and puts the original renderers back in Restore. Corpses
 * reach Plugin.Death either with the live model from the ragdoll hook or with a temporary
 * unskinned copy from Ragdoll.Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace LoxLorax;

/// <summary>
/// Each Unity object created while loading is also recorded in owned so Dispose can destroy it;
/// meshes, materialIds and groupIds are parallel lists indexed by part, and groupNames and pivots
/// are parallel lists indexed by group id.
/// </summary>
internal sealed class ModelAsset : IDisposable
{
    private readonly List<UnityEngine.Object> owned = new();
    private readonly List<Mesh> meshes = new();
    private readonly List<Material> materials = new();
    private readonly List<int> materialIds = new();
    private readonly List<int> groupIds = new();
    private readonly List<string> groupNames = new();
    private readonly List<Vector3> pivots = new();
    /// <summary>
    /// PawVertices has four arrays, one for each of groups 1 to 4, holding vertex positions
    /// relative to that group's foot anchor.
    /// </summary>
    internal Vector3[] AnimationAnchors; internal Vector3[][] PawVertices;

    /// <summary>
    /// Reads, in order: the header, the materials (RGBA floats plus optional PNG bytes), the groups
    /// (UTF-8 name plus pivot), and then the parts (material id, group id, vertices, triangle
    /// indices). Any out-of-range value throws, and the catch disposes of the objects already made
    /// before rethrowing. undead only adds emission to materials 9 and 10.
    /// </summary>
    internal static ModelAsset Load(string path, bool undead = false)
    {
        ModelAsset model = new();
        try
        {
            using BinaryReader r = new(File.OpenRead(path));
            if (r.ReadUInt32() != 0x32584F4C) throw new InvalidDataException("Unsupported model format.");
            Shader[] shaders = Resources.FindObjectsOfTypeAll<Shader>();
            // The creature shader is preferred and Standard is the fallback; both must report
            // isSupported.
            Shader shader = shaders.FirstOrDefault(s => s.name == "Custom/Creature" && s.isSupported) ??
                shaders.FirstOrDefault(s => s.name == "Standard" && s.isSupported);
            if (!shader) throw new InvalidOperationException("No supported creature shader is loaded.");
            // materialCount is read before the parts so that each part's material id can be
            // bounded by it later.
            int materialCount = Count(r, 1, 128);
            for (int i = 0; i < materialCount; i++)
            {
                Material m = new(shader) { name = $"Lorax material {i}" };
                model.owned.Add(m);
                m.color = new(Float(r), Float(r), Float(r), Float(r));
                // Color times 1.8 scales all four channels, giving (1.8, .108, 1.17, 1.8).
                if (undead && (i == 9 || i == 10) && m.HasProperty("_EmissionColor"))
                { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(1f, .06f, .65f) * 1.8f); }
                m.SetFloat("_Glossiness", .1f); m.SetFloat("_Metallic", 0f);
                // The HasProperty guards let the same setup run on the Standard fallback, which
                // lacks these custom properties; _Cull 2 selects back-face culling.
                if (m.HasProperty("_UseStyles")) m.SetFloat("_UseStyles", 0f);
                if (m.HasProperty("_UseGlossmap")) m.SetFloat("_UseGlossmap", 0f);
                if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 0f);
                if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 2f);
                // A length of 0 leaves the material untextured, and the cap is 16 MiB.
                int png = Count(r, 0, 16777216);
                if (png > 0)
                {
                    // The 2x2 texture is only a placeholder that LoadImage resizes, and it goes
                    // into owned before loading so that a failed decode still destroys it.
                    Texture2D t = new(2, 2, TextureFormat.RGBA32, true); model.owned.Add(t);
                    byte[] bytes = r.ReadBytes(png);
                    if (bytes.Length != png || !t.LoadImage(bytes, true)) throw new InvalidDataException("Invalid model texture.");
                    m.mainTexture = t;
                }
                model.materials.Add(m);
            }
            // The anchors depend on the group names and pivots, so all groups must be read before
            // any part is weighted.
            int groups = Count(r, 1, 32);
            for (int i = 0; i < groups; i++) { int n = Count(r, 1, 128); byte[] b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException();
                model.groupNames.Add(Encoding.UTF8.GetString(b)); model.pivots.Add(new(Float(r), Float(r), Float(r))); }
            model.AnimationAnchors = LoxAnimation.CreateAnchors(model.groupNames, model.pivots);
            // The sets remove positions repeated across shared triangle vertices.
            HashSet<Vector3>[] pawVertices = Enumerable.Range(0, 4).Select(_ => new HashSet<Vector3>()).ToArray();
            int partCount = Count(r, 1, 256); int total = 0;
            for (int p = 0; p < partCount; p++)
            {
                // Ids are checked against the counts read earlier, and each part holds 3 to 200000
                // vertices.
                int materialId = Count(r, 0, materialCount - 1), groupId = Count(r, 0, groups - 1); int count = Count(r, 3, 200000);
                // The budget covers all parts together, so three parts of 200000 vertices fail on
                // the third one, at a total of 600000.
                total += count; if (total > 500000) throw new InvalidDataException("Model exceeds vertex budget.");
                Vector3[] v = new Vector3[count], n = new Vector3[count]; Vector2[] uv = new Vector2[count];
                // Each vertex record is eight floats: a position, a normal and a UV.
                for (int i = 0; i < count; i++) { v[i] = new(Float(r), Float(r), Float(r)); n[i] = new(Float(r), Float(r), Float(r)); uv[i] = new(Float(r), Float(r)); }
                // Each index must lie within this part's own vertex range, and the index count
                // must be a multiple of three.
                int indices = Count(r, 3, 1500000); if (indices % 3 != 0) throw new InvalidDataException("Incomplete triangle.");
                int[] tri = new int[indices]; for (int i = 0; i < tri.Length; i++) tri[i] = Count(r, 0, count - 1);
                // UInt16 indices reach 65535, so 65535 vertices (highest index 65534) still fit;
                // 65536 vertices switch the format to UInt32.
                Mesh mesh = new Mesh { name = $"Lorax mesh {p}", indexFormat = count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
                model.owned.Add(mesh); mesh.vertices = v; mesh.normals = n; mesh.uv = uv;
                Color32[] colour = new Color32[count]; for (int i = 0; i < count; i++) colour[i] = new(255, 255, 255, 255);
                mesh.colors32 = colour;
                BoneWeight[] weights = new BoneWeight[count]; for (int i = 0; i < count; i++)
                { weights[i] = LoxAnimation.Weight(v[i] + model.pivots[groupId], groupId, model.AnimationAnchors); if (groupId is >= 1 and <= 4) {
                    int foot = 7 + (groupId - 1) * 3; BoneWeight w = weights[i]; if ((w.boneIndex0 == foot && w.weight0 >= .99999f) || (w.boneIndex1 == foot && w.weight1 >= .99999f))
                        pawVertices[groupId - 1].Add(v[i] + model.pivots[groupId] - model.AnimationAnchors[foot]); } }
                mesh.boneWeights = weights;
                // There is one bindpose per anchor, and each one translates from that anchor into
                // this part's pivot-relative space, so the bone count equals
                // AnimationAnchors.Length.
                mesh.bindposes = model.AnimationAnchors.Select(anchor => Matrix4x4.Translate(model.pivots[groupId] - anchor)).ToArray();
                // Bounds are recalculated before UploadMeshData(true) because that call drops the
                // CPU copy of the mesh data.
                mesh.triangles = tri; mesh.RecalculateBounds(); mesh.UploadMeshData(true);
                model.meshes.Add(mesh); model.materialIds.Add(materialId); model.groupIds.Add(groupId);
            }
            model.PawVertices = pawVertices.Select(set => set.ToArray()).ToArray();
            // The whole file must be consumed, so extra bytes at the end reject the model.
            if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected trailing model data.");
        }
        catch { model.Dispose(); throw; }
        return model;
    }

    /// <summary>
    /// Reads an Int32 and requires min &lt;= value &lt;= max, with both bounds inclusive.
    /// </summary>
    private static int Count(BinaryReader reader, int min, int max)
    { int value = reader.ReadInt32(); if (value < min || value > max) throw new InvalidDataException("Model value outside supported range."); return value; }
    private static float Float(BinaryReader reader)
    { float value = reader.ReadSingle(); if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Non-finite model value."); return value; }

    /// <summary>
    /// Builds a root under parent, one child per group at its pivot, and one child per part under
    /// its group's node. skinned false creates plain MeshRenderers, as used for a corpse copy. If
    /// construction fails, the root is destroyed and the exception is rethrown.
    /// </summary>
    internal Transform Instantiate(Transform parent, int layer, bool skinned = true)
    {
        GameObject root = new("Lorax replacement");
        root.transform.SetParent(parent, false);
        try
        {
            Transform[] pivots = new Transform[groupNames.Count];
            for (int i = 0; i < pivots.Length; i++) { pivots[i] = new GameObject(groupNames[i]).transform; pivots[i].SetParent(root.transform, false); pivots[i].localPosition = this.pivots[i]; }
            for (int i = 0; i < meshes.Count; i++)
            {
                GameObject part = new($"Lorax part {i}") { layer = layer }; part.transform.SetParent(pivots[groupIds[i]], false);
                Renderer renderer;
                if (skinned)
                {
                    SkinnedMeshRenderer deform = part.AddComponent<SkinnedMeshRenderer>(); deform.sharedMesh = meshes[i]; deform.quality = SkinQuality.Bone2;
                    // The fixed box is centred at (0, .5, 0) in model space and shifted into part
                    // space by subtracting the group pivot; its size of 3x3x4 is in model units
                    // before the root is scaled.
                    deform.localBounds = new Bounds(new Vector3(0f, .5f, 0f) - this.pivots[groupIds[i]], new Vector3(3f, 3f, 4f)); renderer = deform;
                }
                else { part.AddComponent<MeshFilter>().sharedMesh = meshes[i]; renderer = part.AddComponent<MeshRenderer>(); }
                renderer.sharedMaterial = materials[materialIds[i]]; renderer.shadowCastingMode = ShadowCastingMode.On; renderer.receiveShadows = true;
            }
            return root.transform;
        }
        catch { UnityEngine.Object.Destroy(root); throw; }
    }

    /// <summary>
    /// Clearing owned makes a second call do nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (UnityEngine.Object item in owned) if (item) UnityEngine.Object.Destroy(item);
        owned.Clear();
    }
}

[BepInPlugin(Id, "Lox Lorax", "1.0.7")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "com.loxlorax.mod";
    /// <summary>
    /// The static Harmony postfixes reach settings and models through Instance, which OnDestroy
    /// clears only if it still points to this plugin.
    /// </summary>
    internal static Plugin Instance;
    internal ModelAsset Model, VileModel;
    internal ConfigEntry<float> Height, VileHeight, Yaw, VerticalOffset;
    internal ConfigEntry<bool> Motion, ReplaceVile, Enabled;
    internal ConfigEntry<KeyboardShortcut> ToggleKey;
    private Harmony harmony;
    private string modelPath;
    /// <summary>
    /// The failed flags stop reload attempts for the session, and the reported flags make each
    /// attach message log once.
    /// </summary>
    private bool modelFailed, vileModelFailed, replacementReported, vileReplacementReported;

    private void Awake()
    {
        Instance = this;
        Enabled = Config.Bind("General", "Enabled", true, "Replace living lox and Vile visuals. Can be changed while playing.");
        ToggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.F8), "Enable or disable all Lorax replacements immediately. The choice is saved.");
        Height = Config.Bind("Appearance", "Height", 4.2f, new ConfigDescription("Model height in metres. Does not change the lox hitbox.", new AcceptableValueRange<float>(.5f, 8f)));
        Yaw = Config.Bind("Appearance", "Yaw", 0f, "Rotation around the vertical axis, in degrees.");
        VerticalOffset = Config.Bind("Appearance", "VerticalOffset", 0f, "Vertical adjustment in metres.");
        Motion = Config.Bind("Appearance", "Motion", true, "Follow the original lox animations for legs, body and head.");
        ReplaceVile = Config.Bind("Vile", "Enabled", true, "Replace Vile (Unbjorn) with the undead Lorax. Restart after changing.");
        VileHeight = Config.Bind("Vile", "Height", 4.2f, new ConfigDescription("Undead Lorax height in metres. Does not change the Vile hitbox.", new AcceptableValueRange<float>(.5f, 8f)));
        // The Vile model file is looked up in this same folder, next to lorax.llmesh.
        modelPath = Path.Combine(Path.GetDirectoryName(Info.Location), "lorax.llmesh");
        // When there is no graphics device, the plugin returns before patching, so nothing is
        // replaced.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            return;
        try { harmony = new(Id); harmony.PatchAll(typeof(Plugin).Assembly);
            // Creatures that already exist when the plugin loads do not pass through the Start
            // postfix, so they are attached here from a snapshot.
            if (Enabled.Value) foreach (Character character in Character.GetAllCharacters().ToArray()) Attach(character);
            Logger.LogInfo($"Lox Lorax ready. Press {ToggleKey.Value} to enable or disable replacements."); }
        catch (Exception e) { if (harmony != null) { harmony.UnpatchSelf(); harmony = null; } if (Model != null) { Model.Dispose(); Model = null; } if (VileModel != null) { VileModel.Dispose(); VileModel = null; } Logger.LogError("Lox Lorax could not initialize " + modelPath + ". Vanilla visuals are kept. " + e.Message); }
    }

    private void Update()
    { if (ToggleKey?.Value.IsDown() == true) SetEnabled(!Enabled.Value, true); }

    /// <summary>
    /// The choice is saved right away. Enabling attaches to every current creature; disabling
    /// restores and removes every active visual, while death effects already playing are left as
    /// they are.
    /// </summary>
    private void SetEnabled(bool value, bool notify)
    {
        Enabled.Value = value; Config.Save();
        if (value)
            foreach (Character character in Character.GetAllCharacters().ToArray()) Attach(character);
        else
            foreach (LoraxVisual visual in LoraxVisual.Active.ToArray()) if (visual) { visual.Restore(); Destroy(visual); }
        string message = "Lox Lorax " + (value ? "enabled" : "disabled");
        Logger.LogInfo(message + ".");
        if (notify && MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message);
    }

    [HarmonyPatch(typeof(Humanoid), "Start")]
    private static class HumanoidStart
    { private static void Postfix(Character __instance) => Attach(__instance); }

    internal static void Attach(Character character)
    {
        if (!Instance || !character || Instance.Enabled == null || !Instance.Enabled.Value) return;
        string name = character.gameObject.name;
        // Only the exact prefab names and their (Clone) forms match; every other creature is
        // ignored.
        bool vile = name is "Unbjorn" or "Unbjorn(Clone)";
        if (!vile && name is not ("Lox" or "Lox(Clone)")) return;
        if (vile && !Instance.ReplaceVile.Value) return;
        if (character.IsDead()) return;
        // One visual per character: a second Attach call, from Awake and then Start, does nothing.
        if (character.GetComponent<LoraxVisual>()) return;
        // The model loads on the first matching creature rather than at startup.
        if (!Instance.EnsureModel(vile)) return;
        LoraxVisual visual = character.gameObject.AddComponent<LoraxVisual>();
        try { visual.Initialize(character, Instance, vile); if (vile && !Instance.vileReplacementReported) { Instance.Logger.LogInfo("Undead Lorax replacement attached to Vile (Unbjorn); original body hidden."); Instance.vileReplacementReported = true; } if (!vile && !Instance.replacementReported) { Instance.Logger.LogInfo("Lorax replacement attached to a living lox; original body hidden."); Instance.replacementReported = true; } }
        catch (Exception e) { visual.Restore(); Destroy(visual); Instance.Logger.LogError("Could not replace creature visuals: " + e); }
    }

    /// <summary>
    /// __0 is the ragdoll that was created; a creature with a visual plays its death from the live
    /// model's current pose.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "OnRagdollCreated")]
    private static class LoxDeath
    { private static void Postfix(Humanoid __instance, Ragdoll __0) { LoraxVisual visual = __instance.GetComponent<LoraxVisual>(); if (visual) visual.PlayDeath(__0); } }

    private bool EnsureModel(bool vile = false)
    {
        // The failure flag is checked before the cache, so a file that failed once is not read
        // again until restart.
        if (vile ? vileModelFailed : modelFailed) return false; if ((vile ? VileModel : Model) != null) return true;
        try { if (vile) VileModel = ModelAsset.Load(Path.Combine(Path.GetDirectoryName(modelPath), "vile-lorax.llmesh"), true); else Model = ModelAsset.Load(modelPath); return true; }
        catch (Exception e) { if (vile) vileModelFailed = true; else modelFailed = true; Logger.LogError("Could not load " + (vile ? "undead Lorax" : "Lorax") + " model; keeping vanilla creature. " + e); return false; }
    }

    /// <summary>
    /// A corpse that already has a LoraxDeathHandled component is skipped. Without a live model, an
    /// unskinned temporary copy is placed with the same offset, yaw and height as a living
    /// replacement, and it exists only for the duration of LoraxDeath.Create.
    /// </summary>
    internal static void Death(Ragdoll corpse, Transform liveModel = null, bool vile = false)
    {
        if (!Instance || !corpse || corpse.GetComponent<LoraxDeathHandled>() || !Instance.EnsureModel(vile)) return;
        Transform temporary = null;
        try
        {
            if (!liveModel)
            {
                Renderer renderer = corpse.GetComponentInChildren<Renderer>();
                temporary = (vile ? Instance.VileModel : Instance.Model).Instantiate(null, renderer ? renderer.gameObject.layer : 0, false);
                temporary.SetPositionAndRotation(corpse.transform.position + Vector3.up * Instance.VerticalOffset.Value, corpse.transform.rotation * Quaternion.Euler(0f, Instance.Yaw.Value, 0f));
                temporary.localScale = Vector3.one * (vile ? Instance.VileHeight.Value : Instance.Height.Value);
                liveModel = temporary;
            }
            LoraxDeath.Create(liveModel, corpse);
        }
        catch (Exception e) { Instance.Logger.LogError("Could not play Lorax death effect; vanilla corpse retained. " + e); }
        finally { if (temporary) { temporary.gameObject.SetActive(false); Destroy(temporary.gameObject); } }
    }

    /// <summary>
    /// A corpse is identified by comparing its name, exact or with (Clone), with the ragdoll
    /// prefabs in the death effects of the Lox and Unbjorn prefabs. The check returns false when
    /// the plugin is disabled, when there is no scene, or when Vile replacement is off and the
    /// corpse is Vile's.
    /// </summary>
    private static bool IsReplacementCorpse(Ragdoll corpse, out bool vile)
    {
        vile = false;
        if (!Instance || Instance.Enabled == null || !Instance.Enabled.Value || !ZNetScene.instance) return false;
        foreach (string prefabName in new[] { "Lox", "Unbjorn" })
        {
            bool isVile = prefabName == "Unbjorn"; if (isVile && !Instance.ReplaceVile.Value) continue;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            Character source = prefab ? prefab.GetComponent<Character>() : null;
            if (!source || source.m_deathEffects == null || source.m_deathEffects.m_effectPrefabs == null) continue;
            foreach (EffectList.EffectData effect in source.m_deathEffects.m_effectPrefabs)
                if (effect.m_prefab && effect.m_prefab.GetComponent<Ragdoll>() && (corpse.name == effect.m_prefab.name || corpse.name == effect.m_prefab.name + "(Clone)"))
                { vile = isVile; return true; }
        }
        return false;
    }

    [HarmonyPatch(typeof(Ragdoll), "Start")]
    private static class RemoteLoxDeath
    {
        /// <summary>
        /// Corpses that start without the handled marker go to Death with no live model, so a
        /// temporary copy is built for them.
        /// </summary>
        private static void Postfix(Ragdoll __instance)
        { if (!__instance.GetComponent<LoraxDeathHandled>() && IsReplacementCorpse(__instance, out bool vile)) Death(__instance, null, vile); }
    }

    /// <summary>
    /// Visuals are restored and death objects destroyed before the models are disposed, because
    /// both use the shared meshes and materials.
    /// </summary>
    private void OnDestroy() { if (harmony != null) harmony.UnpatchSelf(); foreach (LoraxVisual visual in LoraxVisual.Active.ToArray()) if (visual) { visual.Restore(); Destroy(visual); } foreach (LoraxDeath death in LoraxDeath.Active.ToArray()) if (death) Destroy(death.gameObject); if (Model != null) Model.Dispose(); if (VileModel != null) VileModel.Dispose(); if (Instance == this) Instance = null; }
}

/// <summary>
/// The high execution order makes this LateUpdate run after scripts with a lower order in the same
/// frame.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class LoraxVisual : MonoBehaviour
{
    internal static readonly HashSet<LoraxVisual> Active = new();
    private Character character; private Plugin plugin; private Transform modelRoot; private LoxAnimation animation; private bool isVile;
    /// <summary>
    /// Maps each hidden renderer to its earlier forceRenderingOff value, so Restore puts back the
    /// state it found rather than simply enabling rendering.
    /// </summary>
    private readonly Dictionary<Renderer, bool> originals = new();

    internal void Initialize(Character owner, Plugin settings, bool vile)
    {
        character = owner; isVile = vile; plugin = settings;
        // m_visual is read by reflection; without it the attach throws and Attach undoes it.
        GameObject originalVisual = AccessTools.Field(typeof(Character), "m_visual").GetValue(owner) as GameObject;
        if (!originalVisual) throw new InvalidOperationException("Lox visual root was not found.");
        // Inactive children are included, and saddle nodes are excluded so a saddle stays visible
        // on the replacement.
        Renderer[] renderers = originalVisual.GetComponentsInChildren<Renderer>(true).Where(r => (r is SkinnedMeshRenderer || r is MeshRenderer) && !IsSaddle(r.transform, originalVisual.transform)).ToArray();
        if (renderers.Length == 0) throw new InvalidOperationException("Lox body renderers were not found.");
        ModelAsset model = vile ? plugin.VileModel : plugin.Model;
        modelRoot = model.Instantiate(transform, renderers[0].gameObject.layer, true);
        animation = new LoxAnimation(transform, modelRoot, originalVisual, model.AnimationAnchors, model.PawVertices, vile);
        // Every skinned part shares animation.Bones, matching the one-bindpose-per-anchor layout
        // from Load.
        foreach (SkinnedMeshRenderer skinned in modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>()) { skinned.bones = animation.Bones; skinned.rootBone = modelRoot; }
        foreach (Renderer renderer in renderers) { originals.Add(renderer, renderer.forceRenderingOff); renderer.forceRenderingOff = true; }
        // The pose is applied right away so the first rendered frame already shows the configured
        // pose.
        Active.Add(this); UpdatePose();
    }

    /// <summary>
    /// Walks from node up to, but not including, root, matching any name containing saddle or equal
    /// to Sadel.
    /// </summary>
    private static bool IsSaddle(Transform node, Transform root)
    { for (Transform current = node; current && current != root; current = current.parent) if (current.name.IndexOf("saddle", StringComparison.OrdinalIgnoreCase) >= 0 || current.name.Equals("Sadel", StringComparison.OrdinalIgnoreCase)) return true; return false; }

    private void LateUpdate()
    { if (modelRoot && character && plugin) UpdatePose(); }
    /// <summary>
    /// Settings are read every frame, so changes to offset, yaw, height or Motion take effect while
    /// playing.
    /// </summary>
    private void UpdatePose() { modelRoot.localPosition = new(0,plugin.VerticalOffset.Value,0); modelRoot.localRotation = Quaternion.Euler(0,plugin.Yaw.Value,0); modelRoot.localScale = Vector3.one*(isVile ? plugin.VileHeight.Value : plugin.Height.Value); animation.Update(plugin.Motion.Value); }
    internal void PlayDeath(Ragdoll corpse) { if (modelRoot) Plugin.Death(corpse, modelRoot, isVile); }

    /// <summary>
    /// Restore can run more than once, for example from SetEnabled and then again from OnDestroy;
    /// after the first call every step finds nothing left to undo.
    /// </summary>
    internal void Restore()
    {
        if (animation != null) { animation.Restore(); animation = null; }
        foreach (KeyValuePair<Renderer,bool> pair in originals) if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
        originals.Clear();
        if (modelRoot) { modelRoot.gameObject.SetActive(false); Destroy(modelRoot.gameObject); modelRoot = null; }
        Active.Remove(this);
    }
    private void OnDestroy() { Restore(); }
}
