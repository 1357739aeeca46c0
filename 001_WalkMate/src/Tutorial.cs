namespace WalkMate
{
  using System.Windows.Forms;

  /// <summary>
  /// Обучение работе с программой: показанная страница и освоенные шаги.
  /// </summary>
  class Tutorial
  {
    internal bool RouteLearned { get; set; }
    internal int Page { get; private set; }

    internal void ShowPage(int page, Form owner, bool next)
    {
      Page = page;
    }
  }
}
