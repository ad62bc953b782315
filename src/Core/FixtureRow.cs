namespace PackageBank.Core;

/// <summary>A fixture table row.</summary>
public sealed record FixtureRow(
  int FurnitureId,
  int ChapterType,
  int PlayerSelectId,
  int MapPointId,
  int? MapChapter,
  int? MapType,
  int PosType,
  bool IsLootSeed,
  bool HasMove,
  bool HasRemove,
  int SlotType,
  bool IsShown = true,
  bool HasStartingItems = false,
  string? PosPoint = null);
