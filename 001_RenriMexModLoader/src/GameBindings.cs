/*
 * Holds a static, read-only list of Binding records, one per loader feature that depends on
 * outside code, naming the feature, the side that owns its target (game, Dec or Godot), one or
 * more candidate type names and the members the feature needs. The list is plain data, built once
 * when the class is first used, and nothing in this file looks any of it up. Where a binding gives
 * several type candidates, such as RigNode and RigController, they are alternative names for the
 * same surface.
 */
namespace RenriMex.ModLoader;

using System.Collections.Generic;

public static class GameBindings
{
	/// <summary>Owner = which side the binding's TARGET belongs to (the game's type, Dec's type, or Godot's).</summary>
	public const string OwnerGame = "game", OwnerDec = "dec", OwnerGodot = "godot";

	/// <summary>Every game surface this loader depends on, in one readable place: the feature,
	/// its owner, the candidate type names and the members it needs.</summary>
	public static IReadOnlyList<Binding> All { get; } = new[]
	{
		new Binding("loader bootstrap injection", OwnerGame, new[] { "Ascent.Engine.GameRoot" }, "_Ready"),
		new Binding("Bus.GameTick hot channel", OwnerGame, new[] { "Ascent.UI.MouseMode" }, "Update"),
		new Binding("mouse-mode gating for dev tools", OwnerGame, new[] { "Ascent.UI.MouseModeSelect" }),
		new Binding("Bus 'DestinationDiscovered' / 'ExpeditionStarted'", OwnerGame, new[] { "Ascent.Maps.ExpeditionManager" }, "AddDestination", "StartExpedition"),
		new Binding("destination labels on the bus", OwnerGame, new[] { "Ascent.Maps.DestinationDec" }, "Label", "Description"),
		new Binding("expedition payload on the bus", OwnerGame, new[] { "Ascent.Maps.Expedition" }, "Destination"),
		new Binding("destination payload on the bus", OwnerGame, new[] { "Ascent.Maps.Destination" }, "Dec"),
		new Binding("mod save-data sidecars", OwnerGame, new[] { "Ascent.UI.SaveMenu" }, "GetSaveFilePath", "StartSaveToFile", "StartLoadFromFile"),
		new Binding("save-data dispatch on map activate", OwnerGame, new[] { "Ascent.Worlds.World" }, "ActivateMap"),
		new Binding("null-hairstyle save repair", OwnerGame, new[] { "Ascent.Entities.RigNode", "Ascent.Things.RigController" }, "UpdateAppearance"),
		new Binding("appearance data for save repair", OwnerGame, new[] { "Ascent.Entities.AppearanceData", "Ascent.Things.AppearanceData" }, "HairStyle", "HairColor", "SkinColor"),
		new Binding("hairstyle pool for save repair", OwnerGame, new[] { "Ascent.Entities.HairStyleDec", "Ascent.Things.HairStyleDec" }, "AllMaleStyles", "AllFemaleStyles"),
		new Binding("pawn lookup for save repair (parameterless UpdateAppearance)", OwnerGame, new[] { "Ascent.Entities.Human", "Ascent.Things.Human" }, "Appearance", "Gender"),
		new Binding("mod dec injection", OwnerDec, new[] { "Dec.ParserModular" }, "CreateModule"),
		new Binding("mod dec directories", OwnerDec, new[] { "Dec.Parser" }, "Finish"),
		new Binding("dec cache guard", OwnerDec, new[] { "Dec.Dec" }),
		new Binding("non-throwing dec error handlers", OwnerDec, new[] { "Dec.Config" }, "ErrorHandler", "WarningHandler"),
		new Binding("dec database clearing between parses", OwnerDec, new[] { "Dec.Database" }, "Clear"),
		new Binding("native Mods-dialog integration", OwnerGodot, new[] { "Godot.ProjectSettings" }, "GlobalizePath"),
	};

	/// <summary>
	/// Immutable: each property is set once in the constructor and has only a getter.
	/// </summary>
	public sealed class Binding
	{
		/// <summary>
		/// Because members is a params array, a binding written with no member names, such as the
		/// mouse-mode gating or the dec cache guard, gets an empty Members array rather than null.
		/// </summary>
		public Binding(string feature, string owner, string[] typeCandidates, params string[] members)
		{
			Feature = feature;
			Owner = owner;
			TypeCandidates = typeCandidates;
			// Members holds bare names only, so whether each one is a method, field or property is
			// not recorded here.
			Members = members;
		}

		public string[] TypeCandidates { get; }
		public string[] Members { get; }
		public string Feature { get; }
		public string Owner { get; }
	}
}
