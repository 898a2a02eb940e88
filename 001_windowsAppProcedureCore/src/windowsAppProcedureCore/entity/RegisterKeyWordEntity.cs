/*
 * Holds a key code, its modifier codes as an int array, and an action name.
 */
namespace windowsAppProcedureCore.entity
{
    internal class RegisterKeyWordEntity
    {
        public int[] modifiers { get; set; }
        public int key { get; set; }
        public string actionName { get; set; }
    }
}
