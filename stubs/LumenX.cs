// Stand-in for the programmer framework's per-socket result containers (DataIO.LumenX.Utilities).
namespace DataIO.LumenX.Utilities
{
    public class StringSocketData
    {
        public StringSocketData(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public class StringSocketContainer
    {
        public StringSocketContainer(int socket, StringSocketData data)
        {
            Socket = socket;
            Data = data;
        }

        public int Socket { get; }

        public StringSocketData Data { get; }
    }
}
