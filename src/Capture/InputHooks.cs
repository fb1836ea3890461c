namespace TargetFlow.Capture;

/// <summary>
/// The bool return tells the hook whether to consume the key; the handler's meaning of true isn't
/// shown here.
/// </summary>
public delegate bool KeyHookHandler(bool down, int vk, int scanCode, bool extended);
public delegate bool MouseHookHandler(int message, int x, int y, int mouseData);
