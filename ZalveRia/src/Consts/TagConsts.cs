/*
 * Negative tag codes; passive tags are strings on Animal, active tags ints.
 */
namespace ZalveRia.Consts
{
    public static class TagConsts
    {
        public const int RemoveActiveTagCode = -1;
        public const int ActiveTagErrorCode = -2;
        public const string RemovePassiveTagCode = "-1";
    }
}
