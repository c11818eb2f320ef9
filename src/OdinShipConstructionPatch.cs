/*
 * Makes an optional mod's ShipConstruction build piece stop reshaping terrain and gives its hull
 * and supports colliders. Prepare finds the mod's BuildPiece type by reflection, checks the shape
 * of its registeredPieces list and Prefab field, and tries the repair at once. If the prefab is
 * not registered yet, it sets pending, and Verify tries once more later. TryRepair picks the
 * single matching prefab and hands it to Repair, which checks the whole expected layout before
 * changing anything. Prepare must run before Verify, since Verify acts only while pending is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenneVio
{
    internal static class OdinShipConstructionPatch
    {
        /// <summary>
        /// Inferred: the ship mod's plugin GUID is named nowhere in the code (see README).
        /// </summary>
        internal const string Guid = "marlthon.OdinShip";
        internal const string Prefab = "ShipConstruction";
        /// <summary>
        /// Repair expects children named "wood_pole (1)" through "wood_pole (6)".
        /// </summary>
        private const int Supports = 6;
        /// <summary>
        /// Together with enabled, this makes later calls to Prepare do nothing once it has either
        /// repaired the prefab or is waiting for it.
        /// </summary>
        private static bool pending;
        private static bool enabled;
        /// <summary>
        /// Holds the list object read from the static field, so Verify sees pieces added to that
        /// same list after Prepare.
        /// </summary>
        private static IList registered;
        private static FieldInfo prefabField;

        internal static void Prepare(Assembly assembly)
        {
            if (pending || enabled) return;
            if (assembly == null) { CompatibilityInstaller.Info("OdinShip.Construction: optional mod absent; inactive."); return; }
            OdinShipPatch.CheckBuild(assembly);
            Type piece = Guard.Type(assembly, "PieceManager.BuildPiece");
            FieldInfo source = AccessTools.DeclaredField(piece, "registeredPieces");
            prefabField = AccessTools.DeclaredField(piece, "Prefab");
            // The field must be a static List of BuildPiece, so the IList cast and the per-element
            // GetValue below are valid.
            if (source == null || !source.IsStatic || source.FieldType != typeof(List<>).MakeGenericType(piece)) throw new MissingFieldException(piece.FullName, "registeredPieces");
            if (prefabField == null || prefabField.IsStatic || prefabField.FieldType != typeof(GameObject)) throw new MissingFieldException(piece.FullName, "Prefab");
            registered = (IList)source.GetValue(null);
            if (TryRepair()) return;
            pending = true;
            CompatibilityInstaller.Info("OdinShip.Construction: 0.8.7 build verified; awaiting prefab registration.");
        }

        internal static void Verify()
        {
            if (!pending) return;
            // Cleared first, so Verify makes at most one attempt, even when that attempt throws.
            pending = false;
            try { if (TryRepair()) return; CompatibilityInstaller.Error("OdinShip.Construction: NOT APPLIED; ShipConstruction prefab was not registered; vendor prefab retained."); }
            catch (Exception e) { CompatibilityInstaller.Error("OdinShip.Construction: NOT APPLIED; audited prefab changed; vendor prefab retained. " + e); }
            // Drops the list after a failed attempt. After a success, TryRepair has already
            // cleared it.
            registered = null;
        }

        private static bool TryRepair()
        {
            // Pieces with a null prefab or another name are skipped. Two pieces named
            // ShipConstruction would throw.
            GameObject[] candidates = registered.Cast<object>().Select(p => (GameObject)prefabField.GetValue(p)).Where(p => p != null && p.name == Prefab).ToArray();
            if (candidates.Length == 0) return false;
            if (candidates.Length != 1) throw new InvalidOperationException("Expected one " + Prefab + " prefab, found " + candidates.Length + ".");
            Repair(candidates[0]);
            // Set only after Repair returns. If Repair throws, the piece stays unrepaired and
            // enabled stays false.
            enabled = true;
            registered = null;
            CompatibilityInstaller.Info("OdinShip.Construction: APPLIED; decorative ship construction no longer reshapes terrain, and its hull and supports collide.");
            return true;
        }

        internal static void Repair(GameObject prefab)
        {
            Transform root = prefab.transform;
            if (prefab.GetComponent<Piece>() == null || prefab.GetComponent<ZNetView>() == null) throw new InvalidOperationException(Prefab + " lacks its Piece or ZNetView.");
            Transform level = Child(root, "level");
            TerrainModifier[] modifiers = prefab.GetComponentsInChildren<TerrainModifier>(true);
            // Every check runs before any change, so a mismatch throws with the prefab untouched.
            // The level object must hold only its Transform and four direct children, each with
            // just a Transform and a leveling, smoothing TerrainModifier.
            if (level.childCount != 4 || modifiers.Length != 4 || modifiers.Any(m => m.transform.parent != level) || level.GetComponents<Component>().Length != 1 || modifiers.Any(m => m.GetComponents<Component>().Length != 2 || m.m_useTerrainCompiler || m.m_playerModifiction || !m.m_level || !m.m_smooth)) throw new InvalidOperationException(Prefab + " terrain modifiers differ from the audited prefab.");
            Transform hollow = Child(root, "ToHide");
            Transform hullTransform = Child(hollow, "hull");
            MeshCollider hullCollider = hullTransform.GetComponent<MeshCollider>();
            MeshFilter hullRender = hullTransform.GetComponent<MeshFilter>();
            // The hull needs an empty, solid, non-convex MeshCollider and a readable render mesh,
            // which becomes its collision mesh.
            if (hullCollider == null || hullCollider.sharedMesh != null || hullCollider.isTrigger || hullCollider.convex || hullRender == null || hullRender.sharedMesh == null || !hullRender.sharedMesh.isReadable) throw new InvalidOperationException(Prefab + " hull collider differs from the audited prefab.");
            Transform volume = Child(hollow, "GameObject");
            if (volume.gameObject.activeSelf || volume.GetComponent<BoxCollider>() == null) throw new InvalidOperationException(Prefab + " inactive volume differs from the audited prefab.");
            List<MeshFilter> supports = new List<MeshFilter>();
            for (int i = 1; i <= Supports; i++)
            {
                MeshFilter support = Child(hollow, "wood_pole (" + i + ")").GetComponent<MeshFilter>();
                if (support == null || support.sharedMesh == null || support.GetComponent<Collider>() != null) throw new InvalidOperationException(Prefab + " support " + i + " differs from the audited prefab.");
                supports.Add(support);
            }
            // Inactive children are counted too, so exactly two colliders means the hull and the
            // hidden volume, with none elsewhere.
            if (prefab.GetComponentsInChildren<Collider>(true).Length != 2) throw new InvalidOperationException(Prefab + " collider set differs from the audited prefab.");
            // Removing level together with its four modifiers is what stops placed pieces from
            // reshaping terrain. The true argument allows destroying inside a prefab asset.
            UnityEngine.Object.DestroyImmediate(level.gameObject, true);
            hullCollider.sharedMesh = hullRender.sharedMesh;
            foreach (MeshFilter support in supports)
            {
                // Each box matches the mesh's local bounds. For example, bounds centred at (0,1,0)
                // with size (0.2,2,0.2) give a collider with that same centre and size.
                Bounds bounds = support.sharedMesh.bounds;
                BoxCollider collider = support.gameObject.AddComponent<BoxCollider>();
                collider.center = bounds.center;
                collider.size = bounds.size;
            }
        }

        private static Transform Child(Transform parent, string name)
        {
            // Only direct children are searched, and a missing or duplicated name throws.
            Transform[] matched = Enumerable.Range(0, parent.childCount).Select(parent.GetChild).Where(c => c.name == name).ToArray();
            if (matched.Length != 1) throw new InvalidOperationException(Prefab + " expected one child '" + name + "' under '" + parent.name + "', found " + matched.Length + ".");
            return matched[0];
        }
    }
}
