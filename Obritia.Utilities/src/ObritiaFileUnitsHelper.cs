/*
 * Converts byte counts to binary megabytes and gigabytes as doubles: 1,572,864 bytes gives 1.5.
 */
namespace Obritia.Utilities
{
    /// <summary>
    /// 文件大小单位换算
    /// </summary>
    public static class ObritiaFileUnitsHelper
    {
        public static double BytesToMBytes(long bytes)
        {
            return bytes / (1024.0 * 1024.0);
        }

        public static double BytesToGBytes(long bytes)
        {
            return bytes / (1024.0 * 1024.0 * 1024.0);
        }
    }
}
