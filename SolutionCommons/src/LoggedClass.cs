using System;

namespace SolutionCommons
{
    /// <summary>
    /// Функция записи сообщения в журнал: текст, исключение и признак вывода имени метода.
    /// </summary>
    public delegate void LogDelegate(String message, Exception e, Boolean showmethod);

    public interface ILoggedClass
    {
        void Log(String m, Exception e = null, Boolean s = false);
    }

    /// <summary>
    /// Базовый класс, пишущий в журнал через переданную функцию; ошибки самой записи не передаются
    /// вызывающему.
    /// </summary>
    public class LoggedClass : ILoggedClass
    {
        private LogDelegate _l;

        public LoggedClass(LogDelegate l)
        {
            _l = l;
        }

        public void Log(String m, Exception e = null, Boolean s = false)
        {
            try
            {
                if (_l != null)
                    _l(m, e, s);
            }
            catch
            {
            }
        }
    }
}
