namespace WalkMate
{
  using System.Windows.Forms;

  /// <summary>
  /// Обучение работе с программой: освоенные шаги и показ страниц обучения. Страниц в программе
  /// пока нет, и обучение никто не начинает (Program.Tutorial остаётся null).
  /// </summary>
  class Tutorial
  {
    internal bool RouteLearned { get; set; }

    internal void ShowPage(int page, Form owner, bool next)
    {
    }
  }
}
