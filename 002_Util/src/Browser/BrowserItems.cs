namespace Util.Browser
{
    // What the browser cleaners find, as the scanner delegates (003 Recover.cs) pass them on.
    public class URL
    {
    }

    public class Login
    {
    }

    public class CookieInfo
    {
    }

    public class BrowserProfile
    {
    }
}
