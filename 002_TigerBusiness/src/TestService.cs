using Tiger.IBusiness;

namespace Tiger.Business
{
    /// <summary>
    /// Holds one message per instance and uses it to check dependency registration and lifetime.
    /// </summary>
    public class TestService : ITest, IDependency
    {
        string Msg = "未赋值";

        /// <summary>
        /// 显示msg
        /// </summary>
        /// <returns></returns>
        public string show()
        {
            return Msg;
        }

        /// <summary>
        /// 更改msg值
        /// </summary>
        /// <param name="msg"></param>
        public void set(string msg)
        {
            Msg = msg;
        }
    }
}
