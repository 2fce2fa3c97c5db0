/*
 * Pairs a parameter name with its value; the constructor leaves type null.
 */
namespace TelsaZa
{
    public class ApiParameter
    {
        public string name;
        public string value;
        public string type;
        public ApiParameter(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }
}
