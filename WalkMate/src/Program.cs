namespace WalkMate
{
  using System;
  using System.Windows.Forms;

  static class Program
  {
    /// <summary>
    /// Обучение работе с программой; пока его никто не начал, null.
    /// </summary>
    internal static Tutorial Tutorial;

    [STAThread]
    static void Main()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      // Главное окно получает сообщения службы с самого входа, чтобы не пропустить её события.
      using (MainForm main = new MainForm(Log))
      using (LoginForm login = new LoginForm(Log, main.MessageCallback))
      {
        if (login.ShowDialog() != DialogResult.OK)
        {
          return;
        }
        main.Start(login.Socket);
        Application.Run(main);
      }
    }

    internal static void Log(String message, Exception e, bool showmethod)
    {
      Console.Error.WriteLine(e == null ? message : String.Format("{0}: {1}", message, e.Message));
    }
  }
}
