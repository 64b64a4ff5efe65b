/*
 * Recent-files list: read items, add one with a bool result, remove one, or clear all.
 */
namespace Garrarix.Pdf.Designer.Services {
    using System.Collections.Generic;

    public interface IRecentFiles {
        IReadOnlyList<RecentFile> Items { get; }

        bool Add(RecentFile file);

        void Remove(RecentFile file);

        void Clear();
    }
}
