// ReSharper disable UnusedAutoPropertyAccessor.Global

namespace Solvario.Fivem.Common.Models
{
    public struct CharacterNames
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int DeptType { get; set; }

        /// <summary>
        /// True only for DeptType 1, 2 or 3; zero, negatives and values of 4 or more give false.
        /// </summary>
        public bool IsFirstResponder => DeptType >= 1 && DeptType <= 3;
        public string FullName => $"{FirstName} {LastName}";
    }
}
