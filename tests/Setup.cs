// The setup the tests share: the example's host, with the chip powered as before a job.
public static class Setup
{
    public static Host Powered()
    {
        var host = new Host();
        host.Driver.PowerUp.Run();
        return host;
    }

    public static byte[] Image(int length)
    {
        var image = new byte[length];
        new Random(length).NextBytes(image);
        return image;
    }
}
