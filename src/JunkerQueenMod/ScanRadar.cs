/*
 * Attaches a scan node and a radar map dot to a queen object. AddScan builds the scan node
 * directly. TryAddRadar borrows the MapDot from a loaded enemy prefab with a CrawlerAI, and
 * CopyRadar clones it. Both return early if a child with the expected name already exists, so
 * repeated calls add nothing.
 */
using UnityEngine;

namespace JunkerQueenMod;

internal static class ScanRadar {
    internal static void AddScan(GameObject root) {
        if (root.transform.Find("JunkerQueenScanNode")) return;
        var node = new GameObject("JunkerQueenScanNode");
        node.transform.SetParent(root.transform, false);
        node.layer = 22;
        node.transform.localPosition = Vector3.up * 1.8f;
        var col = node.AddComponent<BoxCollider>();
        col.size = new Vector3(.65f, 1.8f, .65f);
        col.isTrigger = false;
        var props = node.AddComponent<ScanNodeProperties>();
        props.headerText = "Junker Queen";
        props.subText = "";
        props.nodeType = 1;
        props.creatureScanID = -1;
        props.minRange = 0;
        props.maxRange = 20;
        props.requiresLineOfSight = true;
        props.scrapValue = 0;
    }
    internal static bool TryAddRadar(GameObject root) {
        // An existing MapDot counts as success, so callers can retry freely.
        if (root.transform.Find("MapDot")) return true;
        foreach (var enemy in Resources.FindObjectsOfTypeAll<EnemyType>()) {
            if (!enemy || !enemy.enemyPrefab || !enemy.enemyPrefab.GetComponent<CrawlerAI>()) continue;
            foreach (var source in enemy.enemyPrefab.GetComponentsInChildren<Transform>(true))
                if (source.name == "MapDot" && CopyRadar(root, enemy.enemyPrefab.transform, source)) return true;
        }
        return false;
    }
    internal static bool CopyRadar(GameObject root, Transform sourceRoot, Transform source) {
        var sourceFilter = source.GetComponent<MeshFilter>();
        var sourceRenderer = source.GetComponent<MeshRenderer>();
        // Returns false without creating anything when the source lacks a mesh or renderer, so the
        // search goes on.
        if (!sourceFilter || !sourceFilter.sharedMesh || !sourceRenderer) return false;
        var dot = new GameObject("MapDot");
        dot.transform.SetParent(root.transform, false);
        dot.layer = source.gameObject.layer;
        // The offset is read in the source root's frame and multiplied back by its world scale,
        // keeping world-size distance; rotation is likewise relative.
        dot.transform.localPosition = Vector3.Scale(sourceRoot.InverseTransformPoint(source.position), sourceRoot.lossyScale);
        dot.transform.localRotation = Quaternion.Inverse(sourceRoot.rotation) * source.rotation;
        dot.transform.localScale = source.lossyScale;
        dot.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
        var renderer = dot.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = sourceRenderer.sharedMaterials;
        renderer.renderingLayerMask = sourceRenderer.renderingLayerMask;
        renderer.sortingLayerID = sourceRenderer.sortingLayerID;
        renderer.sortingOrder = sourceRenderer.sortingOrder;
        renderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
        renderer.receiveShadows = sourceRenderer.receiveShadows;
        var block = new MaterialPropertyBlock();
        // Carries over per-renderer overrides that shared materials alone would not.
        sourceRenderer.GetPropertyBlock(block);
        renderer.SetPropertyBlock(block);
        renderer.enabled = true;
        return true;
    }
}
