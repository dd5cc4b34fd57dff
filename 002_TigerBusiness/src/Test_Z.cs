/*
 * Declares Test_Z, whose single method ZTest only assigns a local string.
 */
using Tiger.IBusiness;

namespace Tiger.Business
{
    public class Test_Z : ITest_Z, IDependency
    {
        public void ZTest()
        {
            var c = "123";
        }
    }
}
