namespace Apc
{
    public class LoggerApc : Util.LogFile<LoggerApc>
    {
    }
}
