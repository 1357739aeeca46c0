using System;

namespace SolutionCommons
{
    public static class CommonStatic
    {
        private static Random _random = new Random();

        /// <summary>
        /// Допустимое отклонение от времени прохода маршрута по умолчанию.
        /// </summary>
        public static readonly TimeSpan DefaultRouteDeviation = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Случайное натуральное число (от 1), например для номеров подтверждения.
        /// </summary>
        public static Int32 RandomNatural()
        {
            lock (_random)
                return _random.Next(1, Int32.MaxValue);
        }

        /// <summary>
        /// Число со словом в нужной форме: many для 0, 5-20 и т.п., one для 1, 21, ..., few для 2-4,
        /// 22-24, ...; FormatNumber(2, "пунктов", "пункта", "пунктов") даёт "2 пунктов".
        /// </summary>
        public static String FormatNumber(Int32 count, String many, String one, String few)
        {
            Int32 n = Math.Abs(count) % 100;
            String word = many;
            if (n < 11 || n > 14)
            {
                if (n % 10 == 1)
                    word = one;
                else if (n % 10 >= 2 && n % 10 <= 4)
                    word = few;
            }
            return String.Format("{0} {1}", count, word);
        }
    }
}
