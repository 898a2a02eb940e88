/*
 * Plain holder whose three properties the constructor sets in argument order a, b, c.
 */
namespace windowsAppProcedureCore.java
{
    /// <summary>
    /// 三元组，序列化后作为通知数据发给页面；属性名 a、b、c 即页面读到的键。
    /// </summary>
    public class Triple<A, B, C>
    {
        public A a { get; set; }
        public B b { get; set; }
        public C c { get; set; }

        public Triple(A a, B b, C c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
        }
    }
}
