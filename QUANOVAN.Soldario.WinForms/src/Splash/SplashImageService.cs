using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace QUANOVAN.Soldario.WinForms.Splash
{
  /// <summary>
  /// Предоставляет сервис получения изображений анимации западки.
  /// </summary>
  class SplashImageService : IDisposable
  {
    #region Constructor
    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="SplashImageService"/>.
    /// </summary>
    public SplashImageService()
    {
      // The index starts at -1 so the first advance yields frame 0.
      _imageIndex = -1;
      _images = new Image[IMAGE_COUNT];
    }
    #endregion

    #region Private members
    private const int IMAGE_COUNT = 12;
    private const int IMAGE_DELAY = 100;

    private int _imageIndex = -1;

    private Image _mem_image;
    private DateTime _mem_dt;

    private Image[] _images = new Image[IMAGE_COUNT];
    #endregion

    #region Public methods
    /// <summary>
    /// Возвращает следующее изображение анимации западки.
    /// </summary>
    /// <returns>Изображение завставки.</returns>
    public Image GetNextImage()
    {
      // A frame younger than IMAGE_DELAY ms is returned again, which caps the animation at about
      // 10 frames per second however often it is polled.
      if (_mem_image != null)
        if (DateTime.Now.Subtract(_mem_dt).TotalMilliseconds < IMAGE_DELAY)
          return _mem_image;

      _mem_dt = DateTime.Now;
      // Cycles through 0 to 11 and wraps back to 0 after the twelfth frame.
      _imageIndex = (_imageIndex + 1) % IMAGE_COUNT;
      _mem_image = GetImage(_imageIndex);

      // Return
      return _mem_image;
    }

    /// <summary>
    /// Освобождает ресурсы изображений.
    /// </summary>
    public void Dispose()
    {
      if (_images != null)
      {
        foreach (var img in _images)
          if (img != null)
            img.Dispose();

        // Setting the array to null makes a repeated Dispose do nothing.
        _images = null;
      }
    }
    #endregion

    #region Private methods
    /// <summary>
    /// Возвращает указанное изображение анимации по указанному индексу.
    /// </summary>
    /// <param name="index">Индекс изображения (0-11).</param>
    /// <returns>Загруженное изображение.</returns>
    private Image GetImage(int index)
    {
      // Check
      var image = _images[index];
      // Frames are loaded lazily and cached, so each resource is decoded once.
      if (image != null)
        return image;

      // Form BMP
      var format = (index + 1).ToString("00");

      // Stream
      var assembly = Assembly.GetExecutingAssembly();
      // The resource name is built relative to this type's namespace, with a two-digit number from
      // 01 to 12. For example, index 0 gives Images.z01.bmp.
      var stream = assembly.GetManifestResourceStream(GetType(), string.Concat("Images.z", format, ".bmp"));
      image = Image.FromStream(stream);

      // Save
      var bitmap = new Bitmap(image);
      // A copy is cached with white turned transparent; the image read from the stream needs the
      // stream until it is copied, then both are released.
      image.Dispose();
      stream.Close();
      stream.Dispose();
      bitmap.MakeTransparent(Color.White);
      _images[index] = bitmap;

      // Return
      return bitmap;
    }
    #endregion
  }
}
