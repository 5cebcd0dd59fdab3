// Stands in for HttpTracer.Logger.ILogger (HttpTracer package): the sink an HTTP trace handler writes
// each traced request and response to.
namespace HttpTracer.Logger
{
    public interface ILogger
    {
        void Log(string message);
    }
}
