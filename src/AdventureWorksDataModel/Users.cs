/*
 * Reads every person with their email addresses, phones and employee row, sorted by ID. It also
 * saves a new person along with whatever child objects that person carries. Each call uses its own
 * context.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace AdventureWorksDataModel
{
    public static class Users
    {
        public static List<Person> GetUsers()
        {
            using (var context = new AdventureWorksContext())
            {
                return context.People
                    .Include(p => p.EmailAddresses)
                    .Include(p => p.PersonPhones)
                    .Include(p => p.Employee)
                    .OrderBy(p => p.BusinessEntityID)
                    .AsSplitQuery()
                    .ToList();
            }
        }

        public static void PutUser(Person person)
        {
            using (var context = new AdventureWorksContext())
            {
                context.People.Add(person);
                context.SaveChanges();
            }
        }
    }
}
