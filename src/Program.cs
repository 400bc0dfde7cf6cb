namespace BraroVo
{
    static class Program
    {
        public static string StartupLink;
    }
}
