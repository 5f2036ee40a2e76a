namespace EPDMCompanionMVC.Models.WebApi
{
    using System;

    /// <summary>
    /// Vault properties, including the integer version number the stream version is taken from.
    /// </summary>
    public class VaultProp
    {
        // Минимальное количество частей в версии хранилища ("14.00.1800", "15.00.8287", "17.00", "18.00.0001")
        private const int MinCountPartsOfVersion = 3;

        // Количество дополнительных частей в версии от 14.00 до 16.00.0001 или от 16 до 17.00 ("15.00.8287.9999", "17.00.0001.0001")
        private const int CountAdditionalParts = 2;

        // Значение для версии, которая меньше 14.00
        private const int DefaultVersion = 0;

        public VaultProp()
        {
            Version = 0;
            VaultType = string.Empty;
            ArchiveServer = string.Empty;
            DatabaseName = string.Empty;
            DatabaseServer = string.Empty;
            VaultID = Guid.Empty;
        }

        public int Version { get; set; }

        public string VaultType { get; set; }

        public string ArchiveServer { get; set; }

        public string DatabaseName { get; set; }

        public string DatabaseServer { get; set; }

        public Guid VaultID { get; set; }

        /// <summary>
        /// Drops the last two digits of Version; 2200 gives 22, and 150 gives 1.
        /// </summary>
        public int GetStreamVersion()
        {
            // Version is an int, so strVersion holds only digits and a leading minus sign for
            // negatives.
            var strVersion = Version.ToString();

            // Если версия хранилища в формате 14.00.1800, 15.00.8287.9999 или 17.00.0001.0001
            if (strVersion.Length >= MinCountPartsOfVersion && int.TryParse(strVersion.Remove(strVersion.Length - CountAdditionalParts, CountAdditionalParts), out var streamVersion))
            {
                // A one or two digit Version fails the length check and returns DefaultVersion.
                return streamVersion;
            }

            // Если версия хранилища в формате 18.00.0001 или меньше, возвращаем значение по умолчанию
            return DefaultVersion;
        }
    }
}
