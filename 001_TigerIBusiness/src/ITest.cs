/*
 * A test dependency with a string-returning show and a string-taking set.
 */
using Rhea.Common;

namespace Tiger.IBusiness
{
    public interface ITest : IDependency
    {
        string show();

        void set(string msg);
    }
}
