/*
 * Stores user font files: load all, save one with a bool result, or remove by file name.
 */
namespace Garrarix.Pdf.Designer.Services {
    using System.Collections.Generic;

    public interface IUserFontStore {
        IReadOnlyList<UserFontFile> Load();

        bool Save(UserFontFile font);

        void Remove(string fileName);
    }
}
