namespace QUANOVAN.Soldario.WinForms
{
  /// <summary>
  /// Представляет енумераторы констант отдельных пользовательских элементов управления.
  /// </summary>
  public enum CustomButtonState
  {
    /// <summary>
    /// Values start at 1, so the default 0 matches no named state.
    /// </summary>
    Normal = 1,
    Hot = 2,
    Pressed = 3,
    Disabled = 4,
    Focused = 5
  }
}
