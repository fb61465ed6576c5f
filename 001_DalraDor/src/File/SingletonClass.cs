/// <summary>
/// One shared instance of a plain class, created on first use.
/// </summary>
public class SingletonClass<T> where T : class, new()
{
    private static T instance;

    public static T Instance
    {
        get
        {
            if (instance == null)
                instance = new T();
            return instance;
        }
    }
}
