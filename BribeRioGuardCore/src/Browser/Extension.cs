namespace BribeRio.Guard.Core.Browser;

public enum BrowserKind { Chrome, Edge, Firefox }

/// <summary>
/// Other is the catch-all for sources outside the four named ones.
/// </summary>
public enum ExtensionSource { Store /* z Web Store / Firefox Add-ons */, Policy /* paczka zainstalowana policy */, Unpacked /* "Załaduj rozpakowane" */, ByProgram /* innego programu */, Other }
