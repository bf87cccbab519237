using System.Collections.Generic;

// A deck of cards
public class Deck
{
    /// <summary>
    /// Index of the next card. It can run past the last card, and then the getters return empty
    /// values.
    /// </summary>
    public int cur_item = 0; //Keeps the current item that has to be shown and used
    public List<string> text_win = new List<string>();
    public List<string> text_lose = new List<string>();
    public List<int> value = new List<int>(); //Stores the values of the items
    public int MaxNumItems;

    public Deck()
    {
        text_win = new List<string>();
        text_lose = new List<string>();
        value = new List<int>();
        cur_item = 0;
        MaxNumItems = 0;
    }

    public void AddItem(string sw, string sl, int val)
    {
        text_win.Add(sw);
        text_lose.Add(sl);
        value.Add(val);
        MaxNumItems++;
    }

    public void ResetCounter()
    {
        this.cur_item = 0;
    }

    //Adds one element from a string written like 90;-10 (each number reference to wining or losing)
    public void AddLine(string sline)
    {
        string[] parts;
        
        parts = sline.Split(';');

        if (parts.Length < 2)
            return; // Incorrect format!
        
        AddItem(parts[0], parts[1], int.Parse(parts[0]) + int.Parse(parts[1]));

        return;
    }

    /// <summary>
    /// Returns "" once the deck is used up, and the caller treats that as no win.
    /// </summary>
    public string cur_text_win()
    {
        if (this.cur_item >= 0 && this.cur_item < this.MaxNumItems)
            return this.text_win[cur_item];
        return "";
    }

    public string cur_text_lose()
    {
        if (this.cur_item >= 0 && this.cur_item < this.MaxNumItems)
            return this.text_lose[cur_item];
        return "";
    }

    public int cur_value()
    {
        if (this.cur_item >= 0 && this.cur_item < this.MaxNumItems)
            return this.value[cur_item];
        // An exhausted deck gives 0, so the money stays as it is.
        return 0;
    }

}
