using System;

namespace SolutionCommons
{
    /// <summary>
    /// Функция записи сообщения в журнал: текст, исключение и признак вывода имени метода.
    /// </summary>
    public delegate void LogDelegate(String message, Exception e, Boolean showmethod);

    public interface ILoggedClass
    {
        void Log(String message, Exception e = null, Boolean showmethod = false);
    }

    /// <summary>
    /// Базовый класс, пишущий в журнал через переданную функцию; ошибки самой записи не передаются
    /// вызывающему.
    /// </summary>
    public class LoggedClass : ILoggedClass
    {
        private LogDelegate _log;

        public LoggedClass(LogDelegate l)
        {
            _log = l;
        }

        public void Log(String message, Exception e = null, Boolean showmethod = false)
        {
            try
            {
                if (_log != null)
                    _log(message, e, showmethod);
            }
            catch
            {
            }
        }
    }
}
