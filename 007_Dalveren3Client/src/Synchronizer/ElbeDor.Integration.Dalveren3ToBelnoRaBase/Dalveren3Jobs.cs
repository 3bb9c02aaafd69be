namespace ElbeDor.Integration
{
    internal delegate void Transfer(System.DateTime utc);
}
