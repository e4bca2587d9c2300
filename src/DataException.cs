/*
 * Carries any value raised by Concat code up to the handler search in runCalls.
 */
using System;

namespace Concat {
    class DataException : Exception {
        public Object data;

        public DataException(Object data) : base("This DataException was not caught by Concat code.") {
            this.data = data;
        }
    }
}
