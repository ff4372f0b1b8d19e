/*
 * Selects which header layout SavFile reads and writes back: PlZ or PlM1.
 */
namespace PalworldSaveConverter.Core;

public enum SavWrapper { PlZ = 0, PlM1 = 1 }
