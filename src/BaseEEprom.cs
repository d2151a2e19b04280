/*
 * Serves as the abstract root for burners that take a path, supplying event-based progress and
 * message reporting, a hex reader for XML attribute values, and two checks that a run of integers
 * has given bits set. Derived classes implement BurnEEprom and call the protected helpers. Each
 * raise helper checks for subscribers before invoking, so reporting is optional. Each validation
 * helper looks at no more than V_BUFF_SIZE entries: one at the start of ValidationBuffer, which
 * callers must fill first, the other from a chosen index of any array.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Intel.GALDETRO.Hardware.EEproms
{
    /// <summary>
    /// This class should be the base class of any eeprom burner. 
    /// </summary>
    public abstract class BaseEEprom
    {

        #region Events

        public event SetProgressBar ESetProgressBar;

        public event UpdateProgressBar EUpdateProgressBar;

        public event SendMessage ESendMessage;
        public event SendMessage ESendErrorMessage;
        public event SendMessage ESendDebugMessage;
        public event SendMessage ESendWarningMessage;

        #endregion

        #region Protected Functions

        /// <summary>
        /// The null check lets a burner with no listeners run silently instead of throwing on an
        /// unsubscribed event; the other five raisers below follow the same pattern.
        /// </summary>
        protected void SetProgressBarMax(int n)
        {
            if (ESetProgressBar != null)
                this.ESetProgressBar(n);
        }

        protected void UpdateProgressBar(int val)
        {
            if (EUpdateProgressBar != null)
            {
                this.EUpdateProgressBar(val);
            }
        }

        protected void SendMessage(string message)
        {
            if (ESendMessage != null)
            {
                this.ESendMessage(message);
            }
        }

        protected void SendErrorMessage(string message)
        {
            if (ESendErrorMessage != null)
            {
                this.ESendErrorMessage(message);
            }
        }

        protected void SendDebugMessage(string message)
        {
            if (ESendDebugMessage != null)
            {
                this.ESendDebugMessage(message);
            }
        }

        protected void SendWarningMessage(string message)
        {
            if (ESendWarningMessage != null)
            {
                this.ESendWarningMessage(message);
            }
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Each concrete burner decides how the path is used; RetrieveFromXML is the helper here
        /// that reads values from an XML file at a path.
        /// </summary>
        public abstract void BurnEEprom(String path);

        #endregion

        #region Members

        /// <summary>
        /// Window length shared by both ValidateBuffer overloads.
        /// </summary>
        protected const int V_BUFF_SIZE = 10;

        /// <summary>
        /// Read by the parameterless ValidateBuffer, which indexes its first V_BUFF_SIZE entries,
        /// so it must be assigned and hold at least that many before that call.
        /// </summary>
        int[] validationBuffer;

        public int[] ValidationBuffer
        {
            get { return validationBuffer; }
            set { validationBuffer = value; }
        }

        #endregion

        #region Protected Functions

        /// <summary>
        /// Scans the whole file and, for every element named node, takes the attribute named
        /// offset, strips a 0x prefix and parses it as hex; the last matching element wins.
        /// Example: with node "reg" and offset "addr", &lt;reg addr="0x1F"/&gt; yields 31.
        /// </summary>
        protected uint RetrieveFromXML(string node, string offset, string path)
        {
            // Returned unchanged when no element has the requested name.
            uint readValue = UInt32.MaxValue;

            string HexString = "";

            int NoOfAttributes;

            XmlTextReader reader = null;

            try
            {
                reader = new XmlTextReader(path);
                // With no resolver, the reader does not fetch external DTDs or entities referenced
                // by the file.
                reader.XmlResolver = null;

                while (reader.Read())
                {
                    if (XmlNodeType.Element == reader.NodeType)
                    {
                        if (reader.Name == node )
                        {                                                        
                            NoOfAttributes = reader.AttributeCount;
                            reader.MoveToFirstAttribute();
                            for (int i = 0; i < NoOfAttributes; i++)
                            {                            
                                if (reader.Name == offset)
                                {                                    
                                    HexString = reader.Value;
                                }
                                reader.MoveToNextAttribute();
                            }

                            // This runs for every matching element, so one lacking the attribute
                            // parses whatever HexString still holds: an earlier element's value,
                            // or an empty string that UInt32.Parse rejects with a FormatException.
                            HexString = Remove0x(HexString);

                            readValue =  UInt32.Parse(HexString, System.Globalization.NumberStyles.HexNumber);
                        }                        
                    }
                }

                return readValue;
            }
            catch (Exception ex)
            {
                // Parse and I/O errors propagate to the caller; the finally block still closes the
                // reader.
                throw ex;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

        private string Remove0x(string str)
        {
            // Both "0x" and "0X" are removed because of ToLower; "1F" passes through as is.
            if (str.ToLower().StartsWith("0x") && str.Trim() != String.Empty)
                str = str.Remove(0, 2);
            return str;
        }

        /// <summary>
        /// Passes only if every one of the first V_BUFF_SIZE entries has all bits set. The uint
        /// mask converts to int -1, so 0xFFFFFFFF passes and 0x7FFFFFFF fails. A null or shorter
        /// buffer throws, and the exception is rethrown.
        /// </summary>
        protected bool ValidateBuffer()
        {
            uint mask = uint.MaxValue;
            bool result = true;

            try
            {
                for (int i = 0; i < V_BUFF_SIZE; i++)
                {
                    if ((this.validationBuffer[i] & (int)mask) != (int)mask)
                        result = false;
                }

                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Checks the window from index up to index + V_BUFF_SIZE, cut at the array end, and
        /// requires every bit of mask in each entry. Example: length 15, index 8 checks 8..14;
        /// index 2 checks 2..11. An index at or past the end checks nothing and returns true.
        /// </summary>
        protected bool ValidateBuffer(int[] buffer, int index, int mask)
        {
            bool result = true;

            try
            {
                int length;

                if(index + V_BUFF_SIZE >= buffer.Length)
                {
                    length = buffer.Length;
                }
                else
                {
                    length = index + V_BUFF_SIZE;
                }

                for (int i = index; i < length; i++)
                {
                    if ((buffer[i] & mask) != mask)
                        result = false;
                }

                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion
    }
}
