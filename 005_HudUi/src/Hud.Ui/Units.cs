namespace Hud.Ui;

public enum DockStil { Insel, Leiste }

public enum FontRole { Title, Body, Small, Value }

public enum TextRole { Normal, Muted, Accent, Good, Warn, Bad }

public enum IconTone { Accent, Muted, Good, Warn, Bad }

public enum ToastLevel { Info, Warn, Error, Success, Team }

public enum FxLevel { Off, Reduced, Full }
