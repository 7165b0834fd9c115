/*
 * Keeps, per token id, the hashes of user messages the user chose not to see again, stored through
 * the preferences service as token id to a JSON map of hash to hiding time. Saving loads the
 * store, drops hashes older than 30 days, adds hashes of messages flagged DoNotShow and writes
 * everything back. Filtering reads the same store and removes messages whose hash is listed for
 * the token; it does not prune by age.
 */
using Common.Models.Api;
using Common.Services;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Common.Helpers
{
	public class UserMessageHelper
	{
        private readonly IPreferencesService preferencesService;

        public UserMessageHelper(IPreferencesService preferencesService)
        {
            this.preferencesService = preferencesService;
        }

        public Dictionary<string, string> RemoveOldMessageHashes(Dictionary<string, string> oldHiddenMessageHashes)
        {
            Dictionary<string, string> newHiddenMessageHashes = new();
            // An empty store is handed back as the same instance instead of the new dictionary.
            if (oldHiddenMessageHashes.Count == 0)
            {
                return oldHiddenMessageHashes;
            }
            // Every token is kept, even when all its hashes expire, in which case its value
            // becomes the JSON of an empty map.
            foreach (KeyValuePair<string, string> entry in oldHiddenMessageHashes)
            {
                // Remove hidden message hashes after 30 days
                DateTime expireTime = DateTime.Now.AddDays(-30);
                // The oldHiddenMessageHashes should be key = token id, value = dictionary of hashed message and local time when inserted
                // e.g {tokenId: {"hashedMessage1": "2023-06-05T10:00:00.000+02:00", "hashedMessage2": "2023-06-05T11:00:00.000+02:00"}}
                Dictionary<string, DateTime> hashedMessageHashes = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(entry.Value);
                Dictionary<string, DateTime> hashedMessages = new();
                foreach (KeyValuePair<string, DateTime> hashedHiddenMessage in hashedMessageHashes)
                {
                    // For example, a hash hidden 29 days ago is kept and one hidden 31 days ago is
                    // dropped.
                    if (hashedHiddenMessage.Value >= expireTime)
                    {
                        hashedMessages.Add(hashedHiddenMessage.Key, hashedHiddenMessage.Value);
                    }
                }
                newHiddenMessageHashes.Add(entry.Key, JsonSerializer.Serialize(hashedMessages));
            }
            return newHiddenMessageHashes;
        }

        public async Task<bool> SaveHiddenMessageHashesAsync(string tokenId, List<UserMessage> userMessages)
        {
            Dictionary<string, string> savedHiddenMessageHashes = await preferencesService.GetTokenHiddenMessageHashesAsync();

            Dictionary<string, string> oldHiddenMessageHashes = RemoveOldMessageHashes(savedHiddenMessageHashes);
            bool entryExisted = oldHiddenMessageHashes.TryGetValue(tokenId, out string hiddenMessages);
            // A token with no stored entry starts from an empty map.
            Dictionary<string, DateTime> newHiddenMessageHashes = entryExisted ? JsonSerializer.Deserialize<Dictionary<string, DateTime>>(hiddenMessages) : [];
            foreach (UserMessage userMessage in userMessages)
            {
                if (userMessage.DoNotShow)
                {
                    // Hiding the same message again overwrites its time, which restarts its 30-day
                    // window.
                    string hashedMessage = GetHashedMessage(userMessage);
                    // Update if new, add if doesn't exist
                    newHiddenMessageHashes[hashedMessage] = DateTime.Now;
                }
            }
            // An existing entry whose hashes all expired and got no new ones is removed; a new
            // token with nothing hidden adds no key.
            if (entryExisted && newHiddenMessageHashes.Count == 0)
            {
                // Remove key if no hidden message hashes for token
                oldHiddenMessageHashes.Remove(tokenId);
            }
            else if (newHiddenMessageHashes.Count > 0)
            {
                oldHiddenMessageHashes[tokenId] = JsonSerializer.Serialize(newHiddenMessageHashes);
            }
            // The whole pruned dictionary is written, so saving for one token also prunes the
            // others.
            return await preferencesService.SetTokenHiddenMessageHashesAsync(oldHiddenMessageHashes);
        }

        public async Task<List<UserMessage>> FilterMessagesAsync(string tokenId, List<UserMessage> userMessages)
        {
            Dictionary<string, string> savedHiddenMessageHashes = await preferencesService.GetTokenHiddenMessageHashesAsync();

            if (savedHiddenMessageHashes.Count == 0)
            {
                return userMessages;
            }

            string savedHashedMessages = string.Empty;
            if (savedHiddenMessageHashes.ContainsKey(tokenId))
            {
                savedHashedMessages = savedHiddenMessageHashes[tokenId];
            }
            // Both early returns give back the caller's list instance itself.
            if (string.IsNullOrEmpty(savedHashedMessages))
            {
                return userMessages;
            }

            List<UserMessage> filteredMessages = new();
            foreach (UserMessage userMessage in userMessages)
            {
                Dictionary<string, DateTime> hashedMessages = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(savedHashedMessages);
                string hashedMessage = GetHashedMessage(userMessage);
                // Only the hash's presence matters here; the stored time is ignored.
                if (!hashedMessages.ContainsKey(hashedMessage))
                {
                    // Not existing, add
                    filteredMessages.Add(userMessage);
                }
            }
            return filteredMessages;
        }

        private string GetHashedMessage(UserMessage message)
        {
            // Only the title followed directly by the body feeds the hash, so other fields and the
            // DoNotShow flag do not change it.
            return Base64Helper.Base64Encode(HashHelper.Sha256(System.Text.Encoding.UTF8.GetBytes(message.Title + message.Message)));
        }
    }
}
