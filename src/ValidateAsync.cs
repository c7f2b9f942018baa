/*
 * Start creates a ValidateClass and passes WorkerThreadStart, as a ParameterizedThreadStart, to
 * the inherited DoWorker; that entry point calls DoWork on the field.
 */
using System;
using System.Threading;
using bms.Common.Component;

namespace SOLDERA.NormalizeBI
{
    public class ValidateAsync : AsyncWorker
    {
        public ValidateClass m_ValidateClass = null;

        public void Start()
        {
            // Each call replaces the field, and it is set before DoWorker because
            // WorkerThreadStart dereferences it.
            m_ValidateClass = new ValidateClass();
            ParameterizedThreadStart threadStart = new ParameterizedThreadStart(WorkerThreadStart);
            DoWorker(threadStart);

        }
        private void WorkerThreadStart(Object argument)
        {
            // The argument is ignored; DoWork always receives ValidateClass.vd.
            m_ValidateClass.DoWork(ValidateClass.vd);
        }


    }
}
