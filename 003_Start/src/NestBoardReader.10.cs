namespace Start
{
    internal static partial class NestBoardReader
    {
    }
}
