namespace miniCPF
{
    class oldStuff
    {
    }
}
