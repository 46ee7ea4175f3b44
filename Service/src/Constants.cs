/*
 * Holds the gRPC port number and the directory of the running assembly for shared use.
 */
using System.IO;
using System.Reflection;

namespace Service
{
    public static class Constants
    {
        public const int GrpcPort = 8338;
        public static readonly string PATH_TO_CURRENT_DIR = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    }
}
