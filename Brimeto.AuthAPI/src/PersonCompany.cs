/*
 * The signed-in person and the company from the "person" and
 * "company" objects of the product listing, filled by Newtonsoft ToObject (names match the JSON
 * keys email, name, uuid and web without regard to case).
 */
namespace Brimeto.AuthAPI
{
    public class Person
    {
        public string Email { get; set; }
        public string Name { get; set; }
    }

    public class Company
    {
        public string Name { get; set; }
        public string Uuid { get; set; }
        /// <summary>
        /// The company's web page; CompanyWebCommand opens it (a relative path goes through SSO).
        /// </summary>
        public string web { get; set; }
    }
}
