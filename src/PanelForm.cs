namespace Mirono {
  // The store's part panel. This build opens no panel window; the store uses its rule for part ids.
  internal static class PanelForm {
    // A part id that can stand as one file name: 1 to 64 ASCII letters, digits, '-' or '_'.
    public static bool SafeName(string id) {
      if (string.IsNullOrEmpty(id) || id.Length > 64) return false;
      foreach (char c in id)
        if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '-' || c == '_')) return false;
      return true;
    }
  }
}
