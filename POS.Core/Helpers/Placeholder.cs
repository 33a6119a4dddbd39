namespace POS.Core.Helpers;

internal static class NamespaceAnchor { }
