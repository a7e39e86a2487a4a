/*
 * Converts the manifest types between their DTO form and their model form in both directions. Each
 * mapper throws ArgumentNullException on a null argument. File lists are mapped entry by entry
 * through the ModFileEntry mappers, so a null entry inside a list also throws.
 */
using System;
using System.Linq;
using SerenityCore.Models.Manifests;
using SerenityCore.Models.Manifests.DTO;
using SerenityCore.Utilities.Enums;

namespace SerenityCore.Utilities.Extensions
{
    public static class MappingExtensions
    {
        #region Installed Mods Manifest

        public static InstalledModsManifestModel ToModel(this InstalledModsManifestDto dto)
        {
            if (dto is null)
            {
                throw new ArgumentNullException(nameof(dto));
            }

            // A missing InstalledMods list becomes an empty sequence. Select is lazy, so entries
            // are converted only when the model enumerates the sequence.
            return new InstalledModsManifestModel(
                dto.InstalledMods?.Select(mod => mod.ToModel()) ??
                Array.Empty<ModFileEntry>()
            );
        }

        public static InstalledModsManifestDto ToDto(this InstalledModsManifestModel model)
        {
            if (model is null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // Unlike the reverse direction, there is no fallback for a null Mods collection.
            // ToList converts every entry at this point.
            return new InstalledModsManifestDto(
                model.Mods
                    .Select(mod => mod.ToDto())
                    .ToList()
            );
        }

        #endregion

        #region Launcher Manifest

        public static LauncherManifestModel ToModel(this LauncherManifestDto dto)
        {
            if (dto is null)
            {
                throw new ArgumentNullException(nameof(dto));
            }

            // Copied as-is; no validation of version, hash or URL happens in this mapper.
            return new LauncherManifestModel(
                dto.Version,
                dto.Sha512Hash,
                dto.Url
            );
        }

        #endregion

        #region Manifest

        public static ManifestModel ToModel(this ManifestDto dto)
        {
            if (dto is null)
            {
                throw new ArgumentNullException(nameof(dto));
            }

            return new ManifestModel(
                dto.SerenityVersion,
                dto.MinecraftVersion,
                dto.NeoforgedVersion,
                dto.ServerUrl,
                dto.ServerPort,
                dto.Files?.Select(file => file.ToModel()) ??
                Array.Empty<ModFileEntry>()
            );
        }

        public static ModFileEntry ToModel(this ModFileEntryDto dto)
        {
            if (dto is null)
            {
                throw new ArgumentNullException(nameof(dto));
            }

            // The DTO's Name becomes the model's file name; ToDto maps it back to Name.
            return new ModFileEntry(
                dto.Name,
                dto.Type,
                dto.Sha512Hash,
                dto.Size
            );
        }

        public static ManifestDto ToDto(this ManifestModel model)
        {
            if (model is null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            // Files is built with ToList, so every entry is converted when the DTO is created.
            return new ManifestDto
            {
                SerenityVersion = model.SerenityVersion,
                MinecraftVersion = model.MinecraftVersion,
                NeoforgedVersion = model.NeoforgedVersion,
                ServerUrl = model.ServerUrl,
                ServerPort = model.ServerPort,
                Files = model.Files
                    .Select(file => file.ToDto())
                    .ToList()
            };
        }

        public static ModFileEntryDto ToDto(this ModFileEntry model)
        {
            if (model is null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            return new ModFileEntryDto
            {
                Name = model.FileName,
                Type = model.Type,
                Sha512Hash = model.Sha512Hash,
                Size = model.Size
            };
        }

        #endregion
    }
}
