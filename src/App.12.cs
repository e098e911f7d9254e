namespace ModuloSeguranca
{
    internal partial class App
    {
    }
}
