/*
 * Assurance levels 2 to 4, each numbered as its level; 0 means undefined.
 */
namespace Common.Models;

public enum LevelOfAssuranceType
{
    Undefined = 0,
    Level2 = 2,
    Level3 = 3,
    Level4 = 4
}
