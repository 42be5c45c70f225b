namespace RenriMex.ModLoader;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

/// <summary>
/// Re-lays the grid FurniturePlacementValidator.GetOccupiedTiles2D() returns out of the
/// tiles' own coordinates, so a non-square footprint — 4 tiles x 2, 5 x 4 — places without
/// the game's diagonal-wall error.
///
/// The result for every square footprint — and for any whose tile coordinates do not read
/// as a complete rectangular grid — is the one the game already returned, unchanged.
/// </summary>
internal static class FootprintGrid
{
	/// <summary>
	/// Filled once by Install; null means the patch was never applied.
	/// </summary>
	private static Func<object, object>? _coords;
	private static FieldInfo? _x, _z;
	/// <summary>
	/// _said limits the success log to once; _failed turns the postfix off for the rest of the
	/// session.
	/// </summary>
	private static bool _said, _failed;

	public static void Install(Harmony harmony)
	{
		try
		{
			var validator = GameTypes.Resolve("Ascent.Maps.FurniturePlacementValidator");
			var tileData = GameTypes.Resolve("Ascent.Maps.TileData");
			var target = validator == null ? null : AccessTools.Method(validator, "GetOccupiedTiles2D");
			_coords = tileData == null ? null : GameTypes.Reader(tileData, "Coordinates");
			if (target == null || _coords == null)
			{
				AshLog.Warn("Footprint grid: FurniturePlacementValidator.GetOccupiedTiles2D or TileData.Coordinates missing — a mod's building wider than one tile both ways and not square may not place.");
				return;
			}
			harmony.Patch(target, postfix: new HarmonyMethod(typeof(FootprintGrid).GetMethod(nameof(Postfix), BindingFlags.Static | BindingFlags.NonPublic)));
			AshLog.Info("Footprint grid installed — a building with a non-square footprint (4 x 2, 5 x 4) places without the game's diagonal-wall error.");
		}
		catch (Exception ex) { AshLog.Error("Footprint grid failed to install", ex); }
	}

	private static void Postfix(object[] __args, object __result)
	{
		// __result must be a 2-D array, and the tiles come from the first argument.
		if (_failed || __result is not Array grid || grid.Rank != 2 || __args == null || __args.Length < 1) return;
		try
		{
			int h = grid.GetLength(0), w = grid.GetLength(1);
			// A 1-wide or square grid is returned as the game built it.
			if (h < 2 || w < 2 || h == w) return; // nothing to do, or already a grid the game can synthesize
			if (__args[0] is not IEnumerable tiles) return;
			var list = tiles.Cast<object>().ToList();
			// Every cell must have exactly one tile: a 4 x 2 grid needs 8 tiles.
			if (list.Count != h * w) return;

			var placed = new List<(object Tile, int X, int Z)>(list.Count);
			foreach (var t in list)
			{
				var c = _coords!(t);
				if (c == null) return;
				// The X/Z fields are looked up on the first coordinate seen and reused for every
				// later call.
				if (_x == null) { _x = c.GetType().GetField("X"); _z = c.GetType().GetField("Z"); }
				if (_x == null || _z == null) { _failed = true; return; }
				placed.Add((t, (int)_x.GetValue(c)!, (int)_z.GetValue(c)!));
			}
			// Descending order puts the largest coordinate at row or column 0.
			var rank = placed.Select(a => a.X).Distinct().OrderByDescending(v => v).ToList();
			var file = placed.Select(a => a.Z).Distinct().OrderByDescending(v => v).ToList();
			// A 4 x 2 footprint needs 4 distinct X and 2 distinct Z values (4 * 2 = 8); any gap or
			// repeat fails this.
			if (rank.Count * file.Count != list.Count) return; // not a full rectangle: keep the game's answer

			// Rows follow X when the grid's height matches the number of distinct X values, else Z.
			bool xIsRows = h == rank.Count && w == file.Count;
			// For a 4 x 2 grid with 4 distinct X values, X gives rows; with 4 distinct Z values, Z
			// gives rows.
			bool zIsRows = h == file.Count && w == rank.Count;
			if (!zIsRows && !xIsRows) return;

			// Filled fully before anything is written, so an early return leaves the game's grid
			// untouched.
			var laid = new object[h, w];
			foreach (var (tile, x, z) in placed)
			{
				int r = rank.IndexOf(x), c = file.IndexOf(z);
				// When Z gives rows, the row and column indexes swap.
				if (!xIsRows) (r, c) = (c, r);
				if (laid[r, c] != null) return; // two tiles claim a cell: not a consistent grid
				laid[r, c] = tile;
			}
			// Written in place into the game's own array, since the postfix cannot replace
			// __result.
			for (int r = 0; r < h; r++)
				for (int c = 0; c < w; c++)
					grid.SetValue(laid[r, c], r, c);
			if (!_said) { _said = true; AshLog.Info($"Footprint grid: re-laid a {h} x {w} footprint by its tiles' coordinates (first use this session)."); }
		}
		catch (Exception ex) { _failed = true; AshLog.Error("Footprint grid failed; the game's own grid is used from now on", ex); }
	}
}
