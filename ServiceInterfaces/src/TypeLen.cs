/*
 * Two option enums: TypeLen with Hex and Int, and InputFileLoadAction with move, delete, append,
 * overwrite and combined outcomes.
 */
namespace ServiceInterfaces
{
    public enum TypeLen
    {
        Hex = 1,
        Int = 2,
    }
    public enum InputFileLoadAction
    {
        None = 1,
        Move = 2,
        MoveError = 3,
        MoveOK = 4,
        Delete = 5,
        DeleteOKMoveError = 6,
        DeleteOKNoneError = 7,
        DeleteErrorMoveOK = 8,
        DeleteErrorNoneOK = 9,
        Append = 10,
        OverWrite = 11,
        ToHis = 12,
    }

}
