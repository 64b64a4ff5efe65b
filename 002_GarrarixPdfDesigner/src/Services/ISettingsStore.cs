/*
 * Key-value settings store with string keys and values.
 */
namespace Garrarix.Pdf.Designer.Services {
    public interface ISettingsStore {
        string GetValue(string key);

        void SetValue(string key, string value);
    }
}
