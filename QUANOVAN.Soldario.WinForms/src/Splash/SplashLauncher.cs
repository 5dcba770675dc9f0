using System.Drawing;
using System.Windows.Forms;

namespace QUANOVAN.Soldario.WinForms.Splash
{
  /// <summary>
  /// Представляет заставку с диалогом ожидания операции (конечной или бесконечной). Содержит основной контроллер заставки.
  /// </summary>
  public class SplashLauncher : System.IDisposable
  {
    /// <summary>
    /// Представляет основной контроллер западки.
    /// </summary>
    private readonly SplashController _controller;
    /// <summary>
    /// This form is handed to the controller when the splash closes in Dispose, then released.
    /// </summary>
    private Form _activateForm;

    /// <summary>
    /// Создает новый экземпляр западки с заранее установленными параметрами.
    /// </summary>
    public SplashLauncher()
      : this(true, null)
    { }

    /// <summary>
    /// Создает новый экземпляр заставки и отображает его относительно указанной родительской формы.
    /// </summary>
    /// <param name="parentForm">Родительская форма. Может быть пустым.</param>
    public SplashLauncher(Form parentForm)
      : this(false, null)
    {
      // Run
      Run(parentForm);
    }

    /// <summary>
    /// Создает новый экземпляр заставки и отображает его по центру экрана (если <paramref name="run"/> равен true, иначе заставка выводится вручную).
    /// </summary>
    /// <param name="run">Запускает или не запускает заставку сразу.</param>
    public SplashLauncher(bool run)
      : this(run, null)
    { }

    /// <summary>
    /// Создает новый экземпляр заставки и отображает его по центру экрана (если <paramref name="run"/> равен true, иначе заставка выводится вручную).
    /// </summary>
    /// <param name="run">Запускает или не запускает заставку вручную.</param>
    /// <param name="activateForm">Указывает форму которая была бы отображена и выдвинута на передний план после выполнения.</param>
    public SplashLauncher(bool run, Form activateForm)
    {
      // The controller is created here but is shown only if run is true, or on a later Run call.
      _activateForm = activateForm;
      _controller = new SplashController();

      // Run
      if (run)
        Run();
    }

    /// <summary>
    /// Запускает заставку.
    /// </summary>
    public void Run()
    {
      // Point.Empty is passed as the center. Its meaning is decided by the controller.
      Run(Point.Empty);
    }

    /// <summary>
    /// Запускает заставку и отображает его относительно указанной родительской формы.
    /// </summary>
    /// <param name="parentForm">Родительская форма. Может быть пустым.</param>
    public void Run(Form parentForm)
    {
      // With no parent form, the splash falls back to Point.Empty.
      if (parentForm == null)
      {
        Run();
        return;
      }

      // Coordinates
      var x = parentForm.Location.X + (parentForm.Width / 2);
      // The point is the parent's center in screen coordinates. For example, Location (100, 50)
      // with size 400x300 gives (300, 200).
      var y = parentForm.Location.Y + (parentForm.Height / 2);

      // Move
      Run(new Point(x, y));
    }

    /// <summary>
    /// Запускает заставку и выводит его относительно указанной точки.
    /// </summary>
    /// <param name="center">Сместить относительно центра экрана.</param>
    public void Run(Point center)
    {
      // Update
      _controller.Center = center;

      // Show form
      _controller.ShowForm();
    }

    /// <summary>
    /// Закрывает заставку и выполняет очистку ресурсов.
    /// </summary>
    public void Dispose()
    {
      // The splash closes and activates the saved form before the controller is disposed.
      _controller.CloseForm(_activateForm);
      _controller.Dispose();

      _activateForm = null;
    }
  }
}
