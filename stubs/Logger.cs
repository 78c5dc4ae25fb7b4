// Stand-in for the programmer framework's logger (DataIO.Logger): every line goes to standard output.
namespace DataIO.Logger
{
    public class DAIOLogger
    {
        public void Info(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }

        public void Error(string message)
        {
            Console.WriteLine(message);
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger();
        }
    }
}
