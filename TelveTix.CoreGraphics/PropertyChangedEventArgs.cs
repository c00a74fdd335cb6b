/*
 * Event data carrying the name of a changed property, set once in the constructor and then
 * read-only.
 */
using System;

namespace TelveTix.CoreGraphics {
    public class PropertyChangedEventArgs : EventArgs {
        private string propertyName;

        public string PropertyName  {
            get {
                return propertyName;
            }
        }

        public PropertyChangedEventArgs(String propertyName) {
            this.propertyName = propertyName;
		}
    }
}
