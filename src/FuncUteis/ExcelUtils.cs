namespace LorleNia.FuncUteis
{
    public static partial class ExcelUtils
    {
        public static string GetColLetter(int col)
        {
            string cs = "";
            for (; col > 0; col = (col - 1) / 26)
            {
                char c = (char)('A' + (col - 1) % 26);
                cs = c + cs;
            }
            return cs;
        }
    }
}
