namespace windowsAppProcedureCore.java
{
    /// <summary>
    /// 三元组，序列化后作为通知数据发给页面。
    /// </summary>
    public class ae<A, B, C>
    {
        public A a { get; set; }
        public B b { get; set; }
        public C c { get; set; }

        public ae(A a, B b, C c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
        }
    }
}
