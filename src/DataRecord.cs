/*
 * Holds one record as public mutable fields with no checks. The empty constructor leaves every
 * string null, both ints zero and CreatedAt at default(DateTime).
 */
using System;

public class DataRecord
{
    public DateTime CreatedAt;
    public string Name;
    public string Path;
    public string Host;
    public string Region;
    public string Account;
    public string Status;
    public int Priority;
    public string Email;
    public string Phone;
    public string Address;
    public string City;
    public string Country;
    public int Attempts;
    public string Token;
    public string Reference;
    public string Comment;
    public string Note;
    public string Code;

    public DataRecord()
    {
    }
}
