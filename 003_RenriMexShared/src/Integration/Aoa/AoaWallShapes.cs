/*
 * Maps the two wall-cut definition kinds to the game thing they become and the collision XML
 * written for it. Each XML is one polygon outline, 1.0 wide, 3.0 high and 0.2 deep, with the
 * opening cut into it. Lookups are ordinal, so keys are case-sensitive. The window outline reaches
 * its hole along a zero-width seam at x = 0, going up from 0 to 0.8 and back down, so hole and
 * border form one closed polygon.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using RenriMex.Shared.Contracts;

namespace RenriMex.Shared.Integration.Aoa
{
    /// <summary>
    /// The door outline and the wall-attachment (window) outline: the AoA thing a body's
    /// <c>wallShape</c> selects, and the collision XML for it.
    /// </summary>
    public static class AoaWallShapes
    {
        /// <summary>The AoA thing a body's <c>wallShape</c> selects, and its XML.</summary>
        public static readonly IReadOnlyDictionary<string, (string thing, string xml)> All =
            new Dictionary<string, (string thing, string xml)>(StringComparer.Ordinal)
            {
                // The door outline starts at the opening's lower-left corner (-0.4, 0), runs up
                // and across the opening top at 2.0, down to (0.4, 0), out to the right edge, up
                // to the 3.0 top, across and back down, so the opening is open at the bottom edge
                // and needs no seam.
                ["DoorDec"] = ("Door",
                    // A 1x3 wall cell with a centred door opening, 0.8 wide and 2.0 high.
                    "        <WallShapeCollisionProvider class=\"PolygonCollisionProvider\">\n" +
                    "            <CollisionDefinition class=\"PolygonColliderDefinition\">\n" +
                    "                <Depth>0.2</Depth>\n" +
                    "                <Points>\n" +
                    "                    <li>-0.4, 0.0</li>\n" +
                    "                    <li>-0.4, 2.0</li>\n" +
                    "                    <li>0.4, 2.0</li>\n" +
                    "                    <li>0.4, 0.0</li>\n" +
                    "                    <li>0.5, 0.0</li>\n" +
                    "                    <li>0.5, 3.0</li>\n" +
                    "                    <li>-0.5, 3.0</li>\n" +
                    "                    <li>-0.5, 0.0</li>\n" +
                    "                </Points>\n" +
                    "            </CollisionDefinition>\n" +
                    "        </WallShapeCollisionProvider>"),
                ["WallAttachmentDec"] = ("Window",
                    // A 1x3 wall cell with a centred window opening from 0.8 to 2.0 high.
                    "        <WallShapeCollisionProvider class=\"PolygonCollisionProvider\">\n" +
                    "            <CollisionDefinition class=\"PolygonColliderDefinition\">\n" +
                    "                <Depth>0.2</Depth>\n" +
                    "                <Points>\n" +
                    "                    <li>0.5, 0.0</li>\n" +
                    "                    <li>0.5, 3.0</li>\n" +
                    "                    <li>-0.5, 3.0</li>\n" +
                    "                    <li>-0.5, 0.0</li>\n" +
                    "                    <li>0.0, 0.0</li>\n" +
                    "                    <li>0.0, 0.8</li>\n" +
                    "                    <li>-0.4, 0.8</li>\n" +
                    "                    <li>-0.4, 2.0</li>\n" +
                    "                    <li>0.4, 2.0</li>\n" +
                    "                    <li>0.4, 0.8</li>\n" +
                    "                    <li>0.0, 0.8</li>\n" +
                    "                    <li>0.0, 0.0</li>\n" +
                    "                </Points>\n" +
                    "            </CollisionDefinition>\n" +
                    "        </WallShapeCollisionProvider>"),
            };
    }
}
