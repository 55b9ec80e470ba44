namespace LanriVia.Common.Interfaces
{
    /// <summary>
    /// What the shared code asks of the platform. Each platform registers its implementation for
    /// DependencyService.
    /// </summary>
    public interface IApiService
    {
        /// <summary>
        /// Full path of the current user's database file.
        /// </summary>
        string GetDatabasePath();

        /// <summary>
        /// The folder that holds the database files.
        /// </summary>
        string GetDatabasePathNoFile();

        void CloseApp();

        /// <summary>
        /// The whole file, or an empty array when there is no such file.
        /// </summary>
        byte[] GetByteFile(string path);

        /// <summary>
        /// The folder for recorded videos, ending with a path separator.
        /// </summary>
        string GetVideoPath();

        /// <summary>
        /// Writes a JPEG frame of the video, taken at usecond microseconds, to thumbPath.
        /// </summary>
        bool GenerateThumbImage(string videoPath, long usecond, string thumbPath);

        bool isGpsAvailable();

        void OpenSettings();
    }
}
