namespace FenraLin.UI;

/// <summary>The function keys as the key bar and <c>FunctionKey</c> number them: F1 is 1, F10 is 10.</summary>
internal static class Vk
{
    public const int F1 = 1, F2 = 2, F3 = 3, F4 = 4, F5 = 5, F6 = 6, F7 = 7, F8 = 8, F9 = 9, F10 = 10;
}
