/*
 * Abstracts how the download directory path is obtained, returned as a string.
 */
namespace PelveRa
{
    public interface IFolderPaths
    {
        string GetDownloadDir();
    }
}
