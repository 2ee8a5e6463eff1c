/*
 * Builds simple scene objects at runtime: primitive meshes, empty anchors and auto-sized
 * TextMeshPro labels, each placed on one layer and positioned in its parent's local space.
 * Primitive meshes come from a static cache shared by every builder. That cache is filled by
 * spawning a throwaway primitive once per type. Materials are copied from an optional template or
 * made from an HDRP or Standard shader, then stripped of texture maps and recoloured. Each one is
 * recorded so DestroyMaterials can free it, and Cached reuses one material per key until it is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace RenleVia;

// Holds the materials it creates, so DestroyMaterials() can free them.
internal class PartBuilder
{
    /// <summary>
    /// Holds every material made by Material, including those handed out through Cached;
    /// DestroyMaterials frees and empties it.
    /// </summary>
    private readonly List<Material> materials = new();
    private readonly Dictionary<string, Material> cached = new();

    internal PartBuilder(int layer, Material template)
    {
        Layer = layer;
        this.template = template;
        // The font is looked up once here; a null result makes every later Text call return
        // without creating anything.
        Font = FindFont();
    }

    /// <summary>
    /// Every object this builder creates is put on this layer.
    /// </summary>
    internal readonly int Layer;

    internal Transform Box(Transform parent, string name, Vector3 center, Vector3 size, Material mat)
    {
        return Shape(PrimitiveType.Cube, parent, name, center, size, mat);
    }

    internal Transform Shape(PrimitiveType type, Transform parent, string name, Vector3 center,
                             Vector3 size, Material mat)
    {
        var go = new GameObject(name) { layer = Layer };
        // Passing false keeps the local values set below relative to the parent, so center and
        // size are in the parent's space, not world space.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = center;
        go.transform.localScale = size;
        // The mesh is assigned as shared, so all shapes of one type use the same cached mesh
        // asset.
        go.AddComponent<MeshFilter>().sharedMesh = MeshFor(type);
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;

        return go.transform;
    }

    private static readonly Dictionary<PrimitiveType, Mesh> Meshes = new();

    private static Mesh MeshFor(PrimitiveType type)
    {
        // The null test also catches a cached mesh that Unity has since destroyed, which is then
        // rebuilt from a new probe.
        if (!Meshes.TryGetValue(type, out var mesh) || mesh == null)
        {
            // One primitive is spawned, its mesh kept and the object
            // itself destroyed.
            var probe = GameObject.CreatePrimitive(type);
            mesh = probe.GetComponent<MeshFilter>().sharedMesh;
            // DestroyImmediate removes the probe at once, so it never stays in the scene for a
            // frame; the mesh it held is kept in the cache.
            UnityEngine.Object.DestroyImmediate(probe);
            Meshes[type] = mesh;
        }
        return mesh;
    }

    internal Transform Empty(Transform parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name) { layer = Layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go.transform;
    }

    internal void Text(Transform parent, string content, Vector3 position, Vector2 size,
                       Color color, TextAlignmentOptions alignment, FontStyles style)
    {
        if (Font == null) return;

        var go = new GameObject("Text") { layer = Layer };
        go.transform.SetParent(parent, false);

        var label = go.AddComponent<TextMeshPro>();

        go.transform.localPosition = position;
        // A half turn about Y, so the label reads from the opposite side to an unrotated
        // TextMeshPro object.
        go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        label.rectTransform.sizeDelta = size;
        label.font = Font;

        label.text = content;
        label.color = color;
        label.alignment = alignment;
        label.fontStyle = style;
        // With wrapping off and auto-sizing between 0.01 and 50, a long string stays on one line
        // and shrinks to fit the size box instead of breaking.
        label.enableWordWrapping = false;
        label.enableAutoSizing = true;
        label.fontSizeMin = 0.01f;
        label.fontSizeMax = 50f;
    }

    internal Material Material(Color color, float smoothness, Color? emission = null)
    {
        Material material;

        if (template != null)
        {
            material = new Material(template);
        }
        else
        {
            // Without a template, the HDRP Lit shader is tried first and Standard is used only if
            // that one is not found.
            material = new Material(Shader.Find("HDRP/Lit") ?? Shader.Find("Standard"));
        }

        material.name = "ImPost";

        // The template's texture maps would otherwise recolour the material.
        foreach (var prop in HdrpTextureProps)
        {
            if (material.HasProperty(prop))
            {
                material.SetTexture(prop, null);
            }
        }
        foreach (var keyword in HdrpTextureKeywords)
        {
            material.DisableKeyword(keyword);
        }
        // Alpha cutoff is switched off along with the alpha-test keyword above, so the template's
        // cutout setting does not carry over.
        if (material.HasProperty("_AlphaCutoffEnable")) material.SetFloat("_AlphaCutoffEnable", 0f);

        material.color = color;
        SetIfPresent(material, "_BaseColor", color);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.05f);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
        // Black when no emission is given, so an emissive colour copied from the template does not
        // carry over.
        SetIfPresent(material, "_EmissiveColor", emission ?? Color.black);

        materials.Add(material);
        return material;
    }

    internal Material Cached(string key, Color color, float smoothness, Color? emission = null)
    {
        // A material destroyed by DestroyMaterials compares equal to null here, so the next call
        // for that key builds and stores a fresh one.
        if (!cached.TryGetValue(key, out var mat) || mat == null)
        {
            mat = Material(color, smoothness, emission);
            cached[key] = mat;
        }
        return mat;
    }

    internal void DestroyMaterials()
    {
        foreach (var m in materials)
        {
            // Destroy takes effect at the end of the frame; entries already destroyed elsewhere
            // are skipped.
            if (m != null) UnityEngine.Object.Destroy(m);
        }
        materials.Clear();
    }

    private readonly Material template;

    private static void SetIfPresent(Material m, string prop, Color c)
    {
        if (m.HasProperty(prop)) m.SetColor(prop, c);
    }

    private static readonly string[] HdrpTextureProps =
    {
        "_BaseColorMap", "_MaskMap", "_NormalMap", "_EmissiveColorMap",
        "_DetailMap", "_HeightMap", "_BentNormalMap"
    };

    private static readonly string[] HdrpTextureKeywords =
    {
        "_NORMALMAP", "_MASKMAP", "_EMISSIVE_COLOR_MAP", "_DETAIL_MAP",
        "_HEIGHTMAP", "_BENTNORMALMAP", "_ALPHATEST_ON"
    };

    internal readonly TMP_FontAsset Font;

    private static TMP_FontAsset FindFont()
    {
        var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();

        if (Plugin.DebugLogging.Value)
        {
            Plugin.Log.LogInfo($"TMP fonts: {string.Join(", ", fonts.Select(f => f.name))}");
        }

        // Preference order: the first font whose name contains Liberation, then the first whose
        // name lacks 3270, then any font; null if none are loaded.
        return fonts.FirstOrDefault(f => f.name.Contains("Liberation"))
            ?? fonts.FirstOrDefault(f => !f.name.Contains("3270"))
            ?? fonts.FirstOrDefault();
    }
}
