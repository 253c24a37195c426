extern int esdMissing;
int esdMissing = 1;
short esdWrong = 2;
long esdUpToDate = 3;
char esdNoAddress = 4;
int main(void){ return esdMissing + esdWrong; }
