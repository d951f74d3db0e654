/*
 * Runs Azure AI Text Analytics entity recognition on a piece of text and turns each recognized
 * entity into the program's own Entity objects. Initialize must be called before ProcessText,
 * since it creates the client that ProcessText relies on.
 */
using Azure;
using Azure.AI.TextAnalytics;
using CEActExtraction.Settings.ExtractionTypes;
using System;
using System.Collections.Generic;

namespace CEActExtraction.Settings.TextAnalysis {
    internal class AzureAiTextAnalyticsClient {
        #region ... Fields ...
        private TextAnalyticsClient _client;
        #endregion
        #region ... Constructors ...
        public AzureAiTextAnalyticsClient() {
        }
        #endregion
        #region ... Public Methods ...
        public void Initialize(string endPoint, string apiKey) {
            AzureKeyCredential credentials = new(apiKey);
            Uri endpoint = new(endPoint);
            _client = new TextAnalyticsClient(endpoint, credentials);
        }

        public List<Entity> ProcessText(string text) {
            var results = new List<Entity>();
            // Sends the whole text in one blocking request; service or network failures surface as
            // exceptions from the SDK call.
            Response<CategorizedEntityCollection> response = _client.RecognizeEntities(text);
            foreach (CategorizedEntity entity in response.Value) {
                // End is offset plus length, one past the entity's last character: Offset 10 and
                // Length 5 give Start 10, End 15.
                results.Add(new Entity() {
                    Category = entity.Category.ToString(),
                    SubCategory = entity.SubCategory?.ToString(),
                    Start = entity.Offset,
                    End = entity.Offset + entity.Length,
                    Text = entity.Text,
                    Confidence = entity.ConfidenceScore
                });
            }
            return results;
        }
        #endregion
    }
}
