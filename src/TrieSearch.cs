namespace CEActExtraction;
/// <summary>
/// A word-level trie that maps multi-word phrases to ids.
/// </summary>
public class TrieSearch
{
  void addPhrase(ref Node root, string phrase, int phraseId)
  {
    var currNode = root;
    // Split() with no arguments breaks on any whitespace, so a phrase and the searched text must
    // use the same tokenization.
    var words = phrase.Split();

    for (var i = 0; i < words.Length; i++)
    {
      if (!currNode.Children.ContainsKey(words[i]))
      {
        currNode.Children.Add(words[i], new Node());
      }
      currNode = currNode.Children[words[i]];
      if (i == words.Length - 1)
      {
        // A phrase that is a prefix of another keeps its id on the inner node, and a repeated
        // phrase overwrites the earlier id.
        currNode.PhraseId = phraseId;
      }
    }
  }

  List<int> findPhrases(ref Node root, string textBody)
  {
    var currNode = root;
    var foundPhrases = new List<int>();
    // The longest phrase that ended on the current path, so a shorter phrase is kept when a
    // longer one it starts breaks off.
    var lastPhraseId = -1;
    string[] words = textBody.Split();

    for (int i = 0; i < words.Length;)
    {
      if (currNode.Children.ContainsKey(words[i]))
      {
        currNode = currNode.Children[words[i]];
        i++;
        if (currNode.PhraseId != -1)
        {
          lastPhraseId = currNode.PhraseId;
        }
      }
      else
      {
        // On a mismatch, the last phrase ended on the path is recorded and matching restarts
        // at the root on the same word. The word is skipped only if the root itself fails, so this
        // cannot loop forever.
        if (lastPhraseId != -1)
        {
          foundPhrases.Add(lastPhraseId);
        }
        lastPhraseId = -1;
        if (currNode == root)
        {
          i++;
        }
        currNode = root;
      }
    }
    // Records a phrase that ended on the path when the text ran out.
    if (lastPhraseId != -1)
    {
      foundPhrases.Add(lastPhraseId);
    }
    return foundPhrases;
  }
}

public class Node
{
  /// <summary>
  /// -1 marks a node where no phrase ends.
  /// </summary>
  public int PhraseId = -1;
  public Dictionary<string, Node> Children = new();

  public Node()
  {
  }

  public Node(int id)
  {
    PhraseId = id;
  }
}
