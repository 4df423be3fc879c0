/*
 * Holds fixed identifiers for built-in content types, content items and content sources, each
 * grouped into static sets. A full set lists every built-in identifier, and smaller subsets mark
 * the ones that are hidden or restricted. Content item keys are 32-digit hex strings compared
 * without regard to case, with a parallel set holding them as Guid values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalnonix.Cms.Service.V1.Content;

internal static class SystemContentTypes
{
    public static readonly Guid RootPage = new("3fa7d9e7-877b-11d3-827c-00a024cacfcb");
    public static readonly Guid RecycleBin = new("4eea90cd-4210-4115-a399-6d6915554e10");
    public static readonly Guid ContentAssetFolder = new("e9ab78a3-1bbf-48ef-a8d4-1c1f98e80d91");
    public static readonly Guid ContentFolder = new("52f8d1e9-6d87-4db6-a465-41890289fb78");
    public static readonly Guid Section = new("951a2959-cbad-4c9a-86cd-f17d3537b3d1");

    public static readonly HashSet<Guid> All =
    [
        RootPage,
        RecycleBin,
        ContentAssetFolder,
        ContentFolder,
        Section,
    ];

    /// <summary>
    /// Every member is also in All. HiddenContent below keeps only one of these.
    /// </summary>
    public static readonly HashSet<Guid> Hidden =
    [
        RootPage,
        RecycleBin,
        ContentAssetFolder,
    ];


    // System Content Types hidden in content-type-listing
    public static readonly HashSet<Guid> HiddenContent =
    [
        ContentAssetFolder
    ];
}

internal static class SystemContent
{
    public const string RootPage = "43f936c99b234ea397b261c538ad07c9";
    public const string RecycleBin = "2f40ba47f4fc47aea2440b909d4cf988";
    public const string GlobalAssets = "e56f85d0e8334e02976a2d11fe4d598c";
    public const string ContentAssets = "99d5752961f247c080c0f91eca6af1ac";
    public const string Blueprints = "02b151407e694ac7a7ef838cf1908458";


    /// <summary>
    /// The case-insensitive comparer lets an upper-case hex form of a key still match.
    /// </summary>
    public readonly static HashSet<string> AllKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        RootPage,
        RecycleBin,
        GlobalAssets,
        ContentAssets,
        Blueprints
    };
    /// <summary>
    /// Each 32-digit string is parsed by new Guid, which accepts that format. This field depends on
    /// AllKeys being declared above it, because static fields initialize in order.
    /// </summary>
    public readonly static HashSet<Guid> AllGuids = new(AllKeys.Select(x=>new Guid(x)));

    public readonly static HashSet<string> Hidden = new(StringComparer.OrdinalIgnoreCase)
    {
        RecycleBin,
        ContentAssets,
        Blueprints
    };

    /// <summary>
    /// Restricted shares no key with Hidden, so RootPage and GlobalAssets are restricted but not
    /// hidden.
    /// </summary>
    public readonly static HashSet<string> Restricted = new(StringComparer.OrdinalIgnoreCase)
    {
        RootPage,
        GlobalAssets
    };

}
internal static class SystemContentSources
{
    public const string ItemContentSource = "Item";
    public const string AssetItemContentSource = "AssetItem";
    public const string ImageItemContentSource = "ImageItem";

    /// <summary>
    /// Names compare without case, so "item" matches ItemContentSource.
    /// </summary>
    public readonly static HashSet<string> Restricted = new(StringComparer.OrdinalIgnoreCase)
    {
        ItemContentSource,
        AssetItemContentSource,
        ImageItemContentSource
    };
}
