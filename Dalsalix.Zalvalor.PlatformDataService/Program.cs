namespace Dalsalix.Zalvalor.PlatformDataService
{
    public class Program
    {
        public static void Main(string[] args)
        {
        }
    }
}
