/*
 * Holds one saved login entry whose fields are set only by the constructor and are exposed through
 * read-only properties. Dates are turned into text with DateTime.ToString, so their format follows
 * the current culture. ToString, ToCsvString, AllValues, Values and ValueAt each flatten the same
 * fields, but in different orders and with different subsets. AllValues puts Email before
 * Password, as Values does, while ToCsvString and ValueAt put Password first. A caller must
 * therefore read positions from the same member that produced them.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Alvolia.Manager
{
    public class Record
    {
        private int _id;
        private int _categoryId;
        private string _title;
        private string _login;
        private string _email;
        private string _password;
        private string _url;
        private string _about;
        private DateTime _dateCreated;
        private DateTime _dateModified;
        private string _userElement;
        private string _passElement;

        /// <summary>
        /// With this constructor every string is null, both ints are 0 and both dates are
        /// DateTime.MinValue, because no property can set them later.
        /// </summary>
        public Record() { }

        /// <summary>
        /// The parameter order is not the field order: password comes before email, and categoryId
        /// follows the two dates.
        /// </summary>
        public Record(int id, string title, string login, string password, string email,
            string url, string about, DateTime created, DateTime modified, int categoryId,
            string userElement, string passElement)
        {
            _id = id;
            _title = title;
            _login = login;
            _email = email;
            _password = password;
            _url = url;
            _about = about;
            _dateCreated = created;
            _dateModified = modified;
            _categoryId = categoryId;
            _userElement = userElement;
            _passElement = passElement;
        }

        public int Id
        {
            get { return _id; }
        }

        public int CategoryId
        {
            get { return _categoryId; }
        }

        public string Title
        {
            get { return _title; }
        }

        public string Login
        {
            get { return _login; }
        }

        public string Email
        {
            get { return _email; }
        }

        public string Password
        {
            get { return _password; }
        }

        public string Url
        {
            get { return _url; }
        }

        public string About
        {
            get { return _about; }
        }

        /// <summary>
        /// Returns the date formatted as text, not a DateTime, so callers cannot compare dates
        /// without parsing them again.
        /// </summary>
        public string DateCreated
        {
            get { return _dateCreated.ToString(); }
        }

        public string DateModified
        {
            get { return _dateModified.ToString(); }
        }

        public string UserElement
        {
            get { return _userElement; }
        }

        public string PassElement
        {
            get { return _passElement; }
        }

        public override string ToString()
		{
            StringBuilder sb = new StringBuilder();
            
            // Each text field is compared only with string.Empty before "<empty>" is substituted,
            // and CategoryId treats 0 as its empty value.
            sb.AppendFormat("{0}, ", Id);
            sb.Append(Title == string.Empty ? "<empty>" : Title + ", ");
            sb.Append(Login == string.Empty ? "<empty>" : Login + ", ");
            sb.Append(Email == string.Empty ? "<empty>" : Email + ", ");
            sb.Append(Password == string.Empty ? "<empty>" : Password + ", ");
            sb.Append(Url == string.Empty ? "<empty>" : Url + ", ");
            sb.Append(About == string.Empty ? "<empty>" : About + ", ");
            sb.Append(_dateCreated.ToString() + ", ");
            sb.Append(_dateModified.ToString() + ", ");
            sb.Append(CategoryId == 0 ? "<empty>" : CategoryId + ", ");
            sb.Append(UserElement == string.Empty ? "<empty>" : UserElement + ", ");
            sb.Append(PassElement == string.Empty ? "<empty>" : PassElement + ", ");
            
            return sb.ToString();
        }

        /// <summary>
        /// Writes Title, Login, Password, Email, Url, both dates and both element names, each
        /// followed by a comma, and then a category column. Id and About are left out.
        /// </summary>
        public string ToCsvString(List<Category> categoryList)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(Title + ",");
            sb.Append(Login + ",");
            sb.Append(Password + ",");
            sb.Append(Email + ",");
            sb.Append(Url + ",");
            sb.Append(_dateCreated.ToString() + ",");
            sb.Append(_dateModified.ToString() + ",");
			sb.Append(_userElement + ",");
			sb.Append(_passElement + ",");

            // A CategoryId of 0 means the entry has no category and is written as "-".
            if (CategoryId == 0)
            {
                sb.Append("-");
            }
            else
            {
                // The loop scans the whole list and has no break, so the Name of every category
                // with a matching Id is appended. If none match, the row ends with the comma after
                // the pass element.
                foreach (Category category in categoryList)
                {
                    if (category.Id == CategoryId)
                    {
                        sb.Append(category.Name);
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds a new 12-entry array on each call, with Id first and CategoryId as its number,
        /// which is 0 when no category is set.
        /// </summary>
        public string[] AllValues
        {
            get
            {
                return new string[] { 
                    Id.ToString(),
                    Title,
                    Login,
                    Email,
                    Password,
                    Url, 
                    About, 
                    _dateCreated.ToString(), 
                    _dateModified.ToString(), 
                    CategoryId.ToString(),
                    _userElement,
                    _passElement
                    };
            }
        }

        /// <summary>
        /// Like AllValues, but with 10 entries because Id and CategoryId are dropped. Index 2 here
        /// is Email and index 3 is Password.
        /// </summary>
        public string[] Values
        {
            get
            {
                return new string[] { 
                    Title,
                    Login,
                    Email,
                    Password,
                    Url, 
                    About, 
                    _dateCreated.ToString(), 
                    _dateModified.ToString(), 
                    _userElement,
                    _passElement
                    };
            }
        }

        /// <summary>
        /// Indexes 0 to 9 follow the ToCsvString column order, with About inserted at 5. For
        /// example, ValueAt(2) returns Password, while Values[2] is Email.
        /// </summary>
        public string ValueAt(int index)
        {
            // Any index outside 0 to 9, such as -1 or 10, throws a plain Exception instead of
            // returning null.
            if (index < 0 || index > 9)
            {
                throw new Exception("Index is out of bounds.");
            }

            switch (index)
            {
                case 0:
                    return Title;
                case 1:
                    return Login;
                case 2:
                    return Password;
                case 3:
                    return Email;
                case 4:
                    return Url;
                case 5:
                    return About;
                case 6:
                    return _dateCreated.ToString();
                case 7:
                    return _dateModified.ToString();
                case 8:
                    return _userElement;
                case 9:
                    return _passElement;
            }

            return null;
        }
    }
}
