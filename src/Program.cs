namespace POPsService
{
    static class Program
    {
        static void Main()
        {
#if DEBUG
            new POPsService().OnDebug();
            System.Threading.Thread.Sleep(-1);
#else
            System.ServiceProcess.ServiceBase.Run(new POPsService());
#endif
        }
    }
}
