/*
 * Hit categories with explicit values, from NONE at 0 up to SHEET_TILE at 4.
 */
#nullable enable

public enum Hit3DType
{
    NONE       = 0,
    SCENE_OBJ  = 1,
    CLASH_OBJECT = 2,
    ISSUE = 3,
    SHEET_TILE = 4,
}
