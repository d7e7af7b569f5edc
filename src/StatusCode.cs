//Record types of the DravidorSync listing stream, see RemoteFileSet.RemoteFileSetReader
internal enum StatusCode : byte
{
	Status1 = 1,	//root directory ID
	Status2 = 2,	//directory body follows
	Status3 = 3,	//unreadable directory
	Status4 = 4,
	Status5 = 5,	//file
	Status6 = 6,	//subdirectory
	Status7 = 7,	//link to a known directory
	Status8 = 8,	//pending link
	Status9 = 9,	//bad link
	Status10 = 10,	//file link
	Status11 = 11,	//directory link
	Status12 = 12,	//end of directory body
	Status13 = 13,	//pending link: known file
	Status14 = 14,	//pending link: copy, a file record follows
	Status15 = 15,	//pending link: known directory
	Status16 = 16,	//pending link: new directory
	Status17 = 17	//end of listing
}
