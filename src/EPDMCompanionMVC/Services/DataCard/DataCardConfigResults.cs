/*
 * Data shapes for a batch update of data-card values per configuration and its outcome.
 * DataCardConfig carries a file path, a configuration name and new values keyed by variable id.
 * DataCardConfigResults gathers the success flag, a model, per-configuration errors, a global
 * error entry and messages. DataCardConfigErrors turns an id-to-message dictionary into
 * ValidationError entries.
 */
using EPDMCompanionMVC.Models;
using System;
using System.Collections.Generic;

namespace EPDMCompanionMVC.Services.DataCard
{
    [Serializable]
    public class DataCardConfig
    {
        public string path { get; set; }
        public string configName { get; set; }
        public Dictionary<int, string> values { get; set; }
        public DataCardConfig() { }
    }

    [Serializable]
    public class DataCardConfigResults
    {
        public bool success;

        public FileListModel model;
        private List<DataCardConfigErrors> _errors;
        /// <summary>
        /// Creates the list on first read, so callers can append without a null check, even after
        /// the setter has assigned null.
        /// </summary>
        public List<DataCardConfigErrors> errors
        {
            get
            {
                if (_errors == null)
                {
                    _errors = new List<DataCardConfigErrors>();
                }
                return _errors;
            }
            set
            {
                _errors = value;
            }
        }
        public DataCardConfigErrors globalErrors { get; set; }

        private List<string> _messages;
        /// <summary>
        /// Same lazy creation as errors: reading never returns null.
        /// </summary>
        public List<string> messages
        {
            get
            {
                if (_messages == null)
                {
                    _messages = new List<string>();
                }
                return _messages;
            }
            set
            {
                _messages = value;
            }
        }
        public DataCardConfigResults() { }
    }
    [Serializable]
    public class DataCardConfigErrors
    {
        /// <summary>
        /// configName is set before messages are added, and messages stays null if errors is null
        /// or empty.
        /// </summary>
        public DataCardConfigErrors(string configName, Dictionary<int, string> errors)
        {
            this.configName = configName;
            AddMessages(errors);
        }
        public void AddMessages(Dictionary<int, string> errors)
        {
            // Each call appends rather than replaces, so two calls with the same id give two
            // entries.
            if (errors != null && errors.Count > 0)
            {
                if (this.messages == null)
                {
                    this.messages = new List<ValidationError>();
                }
                foreach (var e in errors)
                {
                    this.messages.Add(new ValidationError(e.Key, e.Value));
                }
            }
        }
        public string configName { get; set; }
        public List<ValidationError> messages { get; set; }
    }

    [Serializable]
    public class ValidationError
    {
        public ValidationError(int id, string message)
        {
            this.id = id;
            this.message = message;
        }
        public int id { get; set; }
        public string message { get; set; }
    }
}
